namespace StructuredUtil
{
    public partial class ECStructuredUtil : System.IDisposable
    {
        // C# cannot call a destructor, so the native manager's teardown is this plain method.
        private unsafe void Finalize()
        {
            Module1.delete(this.m_lpclsStructuredStorageManager);
            this.m_lpclsStructuredStorageManager = null;
        }
    }
}
