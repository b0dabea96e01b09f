namespace Explorer.Model
{
    /// <summary>
    /// Reference count; Release returns true when the last reference is gone.
    /// </summary>
    public interface ICountedPointer
    {
        void AddRef();
        bool Release();
    }
}
