using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvoto.CertManager
{
    /// <summary>
    /// Runs the pushed actions last-in first-out on Dispose or Clear, so the newest resource is
    /// released before the ones pushed earlier.
    /// </summary>
    public class ReleaserStack : IDisposable
    {
        // Flag: Has Dispose already been called?
        bool _disposed = false;
        Stack<Releaser> _stack;

        public ReleaserStack()
        {
            _stack = new Stack<Releaser>();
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
                // Only Dispose(true) releases anything; the finalizer passes false and runs no
                // action.
                Clear();  
            }

            // After this point Dispose does nothing more, so entries pushed later run only through
            // an explicit Clear or PopFree.
            _disposed = true;
        }


        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method 
        // does not get called first.
        ~ReleaserStack()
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

        public void Push(Action func)
        {
            // Null actions are ignored, so callers can push optional cleanups without checking.
            if(func == null)
            {
                return;
            }

            _stack.Push(new Releaser(func));
        }

        public void Push(Releaser rel)
        {
            if(rel == null)
            {
                return;
            }
            _stack.Push(rel);
        }

        public bool PopFree()
        {
            if(_stack.Count == 0)
            {
                return false;
            }
            // The entry is popped before it is disposed, so if it throws it leaves the stack,
            // while the remaining entries stay for a later Clear.
            Releaser rel = _stack.Pop();
            rel.Dispose();

            return true;
        }

        public void Clear()
        {
            // PopFree returns false once the stack is empty, which ends the loop; on an empty
            // stack Clear does nothing.
            do
            {
            } while (PopFree());
        }
    }
}
