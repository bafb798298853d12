/*
 * rhcommonrdk_c.c - a stand-in for the host application's native rendering helper
 * library rhcommonrdk_c, of which the plug-in only reaches the fake worker thread
 * counter. The real host uses the count to keep idle work (like progress animations)
 * going while a background thread blocks; here it is only an atomic counter.
 *
 * Build: gcc -shared -fPIC -O2 -o librhcommonrdk_c.so rhcommonrdk_c.c
 */

static int fake_worker_threads;

void RhinoWorkerThread_IncrementFakeWorkerThreads(void)
{
  __atomic_add_fetch(&fake_worker_threads, 1, __ATOMIC_SEQ_CST);
}

void RhinoWorkerThread_DecrementFakeWorkerThreads(void)
{
  __atomic_sub_fetch(&fake_worker_threads, 1, __ATOMIC_SEQ_CST);
}

