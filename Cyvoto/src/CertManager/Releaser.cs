using System;
using System.Linq;



namespace Cyvoto.CertManager
{
    /// <summary>
    /// Runs one action when disposed, at most once. The finalizer never runs it, so a Releaser that
    /// is not disposed drops its action.
    /// </summary>
    public class Releaser : IDisposable
    {
        // Flag: Has Dispose already been called?
        bool _disposed = false;
        Action _func;

        public Releaser(Action func)
        {
            _func = func;
        }
        #region IDisposable Members


        // Private implementation of Dispose pattern. 
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // If disposing equals true, dispose all managed 
            // and unmanaged resources. 
            if (disposing)
            {
                // Dispose managed resources.
                if( _func != null)
                {
                    // If the action throws, _func and _disposed stay set, so a later Dispose tries
                    // the action again.
                    _func();
                }
                _func = null;
            }           

            _disposed = true;
        }


        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called first.
        ~Releaser()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal for readability and maintainability.
            Dispose(false);
        }

        // Implement IDisposable.
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
