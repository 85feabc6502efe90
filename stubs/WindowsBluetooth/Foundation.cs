// Stand-in for the parts of Windows.Foundation and the WinRT task interop that BleBridge uses.
// The stand-in's async calls already return Task<T>, so AsTask hands the task on as it is.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this Task<TResult> source) => source;
    }
}
