namespace JallaVo;

/// <summary>
/// cs_load 返回的原生图像句柄；Dispose 时交回 cs_free。
/// </summary>
internal sealed class RustImage : IDisposable
{
    internal IntPtr Handle { get; private set; }

    internal RustImage(IntPtr handle) => Handle = handle;

    public void Dispose()
    {
        if (Handle == IntPtr.Zero)
        {
            return;
        }
        RustApi.Free(Handle);
        Handle = IntPtr.Zero;
    }
}
