/*
 * Shows an About section with two 64×64 icons, each beside a link button that opens a web page
 * through Process.Start. The section height follows the laid-out table.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Rhino.Render;
using Rhino.UI.Controls;
using System.Runtime.InteropServices;
using Rhino.Runtime;

namespace Substance
{
  [Guid("146A05ED-9647-43D2-B944-977B307806AF")]
  class SubstanceInfoSection : EtoContentUISection2
  {
    public SubstanceInfoSection()
    {
      InitializeComponents();
      InitializeLayout();
    }

    public override Rhino.UI.LocalizeStringPair Caption
    {
      get { return new LocalizeStringPair("About", "About"); }
    }

    public override int SectionHeight
    {
      get
      {
        float scale = 1.0f;
        if (HostUtils.RunningOnWindows)
        {
          scale = (null != ParentWindow) ? ParentWindow.LogicalPixelSize : 1.0f;
        }

        // Uses the table's laid-out height plus one. On Windows it is scaled by LogicalPixelSize,
        // for example (120 + 1) × 1.25 = 151.
        return (int)((m_core_table.Height + 1) * scale);
      }
    }

    private void InitializeComponents()
    {
      m_link_button_learn_more = new LinkButton()
      {
        Text = "Learn more about Substance"
      };
      // Click handlers are attached once here and never detached.
      m_link_button_learn_more.Click += OnHyperlinkLearnMoreClicked;

      m_link_button_materials = new LinkButton()
      {
        Text = "Download more Substance materials on Substance Source"
      };

      m_link_button_materials.Click += OnHyperlinkGetMaterialsClicked;
    }

    private void OnHyperlinkLearnMoreClicked(object sender, EventArgs e)
    {
      System.Diagnostics.Process.Start("https://www.substance3d.com/");
    }

    private void OnHyperlinkGetMaterialsClicked(object sender, EventArgs e)
    {
      System.Diagnostics.Process.Start("https://source.substance3d.com/");
    }

    private void InitializeLayout()
    {
      Icon substance_icon = Icon.FromResource("Substance.Resources.Substance.ico").WithSize(64, 64);
      Icon substance_source_icon = Icon.FromResource("Substance.Resources.Substance_Source.ico").WithSize(64, 64);

      // The null rows above and below center the link vertically beside the icon in the same table
      // row.
      TableLayout right = new TableLayout()
      {
        Padding = new Padding(0),
        Rows =
        {
          null,
          m_link_button_learn_more,
          null
        }
      };

      TableLayout right_link = new TableLayout()
      {
        Padding = new Padding(0),
        Rows =
        {
          null,
          m_link_button_materials,
          null
        }
      };

      // Kept as a field because SectionHeight reads its height.
      m_core_table = new TableLayout()
      {
        Padding = new Padding(2),
        Spacing = new Size(2, 2),
        Rows =
        {
          new TableRow(
            new TableCell(substance_icon),
            new TableCell(right)
          ),
          new TableRow(
            new TableCell(substance_source_icon),
            new TableCell(right_link)
          ),
          null
        }
      };

      Content = m_core_table;
    }

    private LinkButton m_link_button_learn_more;
    private LinkButton m_link_button_materials;
    private TableLayout m_core_table;
  }
}
