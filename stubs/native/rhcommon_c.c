/*
 * rhcommon_c.c - a stand-in for the host application's native helper library
 * rhcommon_c, of which the plug-in only reaches CRhinoApp_Wait. The real one pumps
 * the host's message loop while it waits; this one just sleeps.
 *
 * Build: gcc -shared -fPIC -O2 -o librhcommon_c.so rhcommon_c.c
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <time.h>

/* Waits ms milliseconds (nothing for ms <= 0). */
void CRhinoApp_Wait(int ms)
{
  struct timespec ts;
  if (ms <= 0) return;
  ts.tv_sec = ms / 1000;
  ts.tv_nsec = (long)(ms % 1000) * 1000000L;
  while (nanosleep(&ts, &ts) != 0 && errno == EINTR) {}
}
