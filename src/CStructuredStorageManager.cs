using System;
using System.IO;
using System.Runtime.InteropServices;
using OpenMcdf;

namespace StructuredUtil
{
    // The native side of ECStructuredUtil, written in C#. OpenMcdf stands in for Windows' structured
    // storage API, which these machines lack; each call returns 0 or the HRESULT of what failed.
    internal struct CStructuredStorageManager
    {
    }

    internal static unsafe class Module1
    {
        internal static void* @new(uint cb)
        {
            return NativeMemory.Alloc(cb);
        }
        internal static void delete(void* lpBlock)
        {
            NativeMemory.Free(lpBlock);
        }
        internal static CStructuredStorageManager* zh(CStructuredStorageManager* lpclsThis)
        {
            return lpclsThis;
        }
        internal static int zl(CStructuredStorageManager* lpclsThis, char* lpszRootPath, char* lpszFilePath)
        {
            return Edit(lpszRootPath, lpszFilePath, (storage, entry) => storage.Delete(entry.Name));
        }
        internal static int zm(CStructuredStorageManager* lpclsThis, char* lpszRootPath, char* lpszOldFilePath, char* lpszNewFileName)
        {
            string strNewName = new string(lpszNewFileName);
            // OpenMcdf has no rename: the element is copied to a new entry and the old one deleted.
            return Edit(lpszRootPath, lpszOldFilePath, (storage, entry) =>
            {
                if (entry.Type == EntryType.Storage)
                {
                    storage.OpenStorage(entry.Name).CopyTo(storage.CreateStorage(strNewName));
                }
                else
                {
                    using CfbStream source = storage.OpenStream(entry.Name);
                    using CfbStream destination = storage.CreateStream(strNewName);
                    source.CopyTo(destination);
                }
                storage.Delete(entry.Name);
            });
        }
        internal static int zo(CStructuredStorageManager* lpclsThis, char* lpszSrcRootPath, char* lpszDestRootPath)
        {
            try
            {
                using RootStorage source = RootStorage.OpenRead(new string(lpszSrcRootPath));
                using RootStorage destination = RootStorage.Create(new string(lpszDestRootPath));
                source.CopyTo(destination);
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        // Opens the compound file transacted, finds the element at the path, and commits only when
        // the action succeeds, so that a failure leaves the file as it was.
        private static int Edit(char* lpszRootPath, char* lpszFilePath, Action<Storage, EntryInfo> action)
        {
            try
            {
                using RootStorage root = RootStorage.Open(new string(lpszRootPath), FileMode.Open, StorageModeFlags.Transacted);
                string[] names = new string(lpszFilePath).Split('\\', '/');
                Storage storage = root;
                for (int i = 0; i < names.Length - 1; i++)
                {
                    storage = storage.OpenStorage(names[i]);
                }
                if (!storage.TryGetEntryInfo(names[^1], out EntryInfo entry))
                {
                    throw new FileNotFoundException(null, names[^1]);
                }
                action(storage, entry);
                root.Commit();
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }
    }
}
