/*
 * Pairs a native pointer with the callback that frees it, and runs that callback at most once,
 * from Dispose or else from the finalizer.
 */
using System;

namespace MideDex.UniConfig
{
    class NativeReleaser: IDisposable
    {
        public nint Data { get; private set; } = IntPtr.Zero;
        private ReleaseDelegate? releaser;
        private bool disposedValue;

        public NativeReleaser(IntPtr ptr, ReleaseDelegate func)
        {
            Data = ptr;
            this.releaser = func;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeat calls harmless; the callback runs whatever disposing is, so
            // the finalizer path frees the pointer too.
            if (!disposedValue)
            {
                releaser!(Data);
                Data = IntPtr.Zero;
                releaser = null;
                disposedValue = true;
            }
        }
        ~NativeReleaser()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once released, finalization has nothing left to do.
            GC.SuppressFinalize(this);
        }

        public delegate void ReleaseDelegate(nint ptr);
    }
}
