/*
 * Wraps a natively allocated storage-manager object in a managed class. The constructor allocates
 * and initializes that object and keeps its pointer. Remove, Rename and CopyTo copy their strings
 * into unmanaged UTF-16 buffers, pass them with the stored pointer to native routines, and return
 * the native int unchanged. A lock-guarded stack of event handlers runs when the app domain
 * unloads or the process exits.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace std
{
    internal struct NativeAssignableA
    {
        /// <summary>
        /// The body is empty, so neither pointed-to struct is read or written.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void AssignFrom(NativeAssignableA* _Left, NativeAssignableA* _Right)
        {
        }
    }

    internal struct NativeAssignableB
    {
        [System.Runtime.CompilerServices.SpecialName]
        public static unsafe void AssignFrom(NativeAssignableB* _Left, NativeAssignableB* _Right)
        {
        }
    }
}

namespace StructuredUtil
{

    #region ECStructuredUtilクラス

    public partial class ECStructuredUtil
    {
        /// <summary>
        /// Holds whatever the constructor's initialization call returned, or null if allocation
        /// returned null; every method passes it unchecked to its native call.
        /// </summary>
        private unsafe CStructuredStorageManager* m_lpclsStructuredStorageManager;
        public unsafe ECStructuredUtil()
        {
            // Raw memory is allocated before the try, so the finally below can release it if
            // initialization throws.
            CStructuredStorageManager* lpclsAllocated = (CStructuredStorageManager*)Module1.@new(1u);
            bool bConstructed = false;
            try
            {
                // Initialization runs only on a non-null allocation, and the stored pointer is
                // that call's result rather than lpclsAllocated itself.
                this.m_lpclsStructuredStorageManager = lpclsAllocated != null ? Module1.zh(lpclsAllocated) : null;
                // Set only after the assignment, so an exception during initialization leaves it
                // false and the raw memory is deleted.
                bConstructed = true;
            }
            finally
            {
                if (!bConstructed)
                {
                    Module1.delete(lpclsAllocated);
                }
            }
        }
        public unsafe int Remove([In] string lpszRootPath, [In] string lpszFilePath)
        {
            // StringToHGlobalUni copies each string, null-terminated, into unmanaged memory; a
            // null string gives IntPtr.Zero.
            IntPtr lpRootPath = Marshal.StringToHGlobalUni(lpszRootPath);
            IntPtr lpFilePath = Marshal.StringToHGlobalUni(lpszFilePath);
            // The native call reads the two buffers, so they are freed only after it returns, in a
            // finally, so that they are freed when it throws too.
            try
            {
                return Module1.zl(this.m_lpclsStructuredStorageManager, (char*)lpRootPath, (char*)lpFilePath);
            }
            finally
            {
                Marshal.FreeHGlobal(lpRootPath);
                Marshal.FreeHGlobal(lpFilePath);
            }
        }
        public unsafe int Rename([In] string lpszRootPath, [In] string lpszOldFilePath, [In] string lpszNewFileName)
        {
            IntPtr lpRootPath = Marshal.StringToHGlobalUni(lpszRootPath);
            IntPtr lpOldFilePath = Marshal.StringToHGlobalUni(lpszOldFilePath);
            // All three buffers stay allocated until the native call returns and are freed in the
            // finally even if it throws.
            IntPtr lpNewFileName = Marshal.StringToHGlobalUni(lpszNewFileName);
            try
            {
                return Module1.zm(this.m_lpclsStructuredStorageManager, (char*)lpRootPath, (char*)lpOldFilePath, (char*)lpNewFileName);
            }
            finally
            {
                Marshal.FreeHGlobal(lpRootPath);
                Marshal.FreeHGlobal(lpOldFilePath);
                Marshal.FreeHGlobal(lpNewFileName);
            }
        }
        public unsafe int CopyTo(string lpszSrcRootPath, string lpszDestRootPath)
        {
            IntPtr lpSrcRootPath = Marshal.StringToHGlobalUni(lpszSrcRootPath);
            IntPtr lpDestRootPath = Marshal.StringToHGlobalUni(lpszDestRootPath);
            try
            {
                // The source and destination roots are passed in that order, and the native int is
                // returned as is.
                return Module1.zo(this.m_lpclsStructuredStorageManager, (char*)lpSrcRootPath, (char*)lpDestRootPath);
            }
            finally
            {
                Marshal.FreeHGlobal(lpSrcRootPath);
                Marshal.FreeHGlobal(lpDestRootPath);
            }
        }
        public void Dispose()
        {
            // Finalization is suppressed first, so the garbage collector will not run the finalize
            // logic again after this direct call.
            GC.SuppressFinalize(this);
            this.Finalize();
        }
    }
    #endregion
}
namespace b
{
    /// <summary>
    /// Stack enumerates newest first, so the stored handlers run in reverse order of registration.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the try as a constrained execution region, so the finally that releases the
            // lock is prepared in advance.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // lockTaken becomes true only if the lock is acquired, so the finally exits only a
                // lock this thread holds.
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Prepares the handler's code ahead of time so it can run during unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is assigned before the singleton is constructed, so it exists before any
            // handler the singleton subscribes can run.
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate subscribes to both events, so either event runs the stored handlers.
            EventHandler eventHandler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += eventHandler;
            AppDomain.CurrentDomain.ProcessExit += eventHandler;
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref lockTaken);
                // Handlers run under the lock with the unload event's own source and arguments; if
                // one throws, the later ones are skipped, but the lock is still released.
                IEnumerator enumerator = base.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // Disposes the enumerator, as foreach would, if it implements IDisposable.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Rebuilds the exception from SerializationInfo, the constructor needed to deserialize a
        /// Serializable exception.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
