// Stand-in for UnityWebRequest (UnityEngine.Networking). This machine has no network: a request writes
// its method, URL and body to the console and completes.
using System;
using System.Text;

namespace UnityEngine.Networking;

public class UploadHandler : IDisposable
{
    internal byte[] Data = Array.Empty<byte>();
    public void Dispose() { }
}

public sealed class UploadHandlerRaw : UploadHandler
{
    public UploadHandlerRaw(byte[] data) => Data = data;
}

public class DownloadHandler : IDisposable
{
    public void Dispose() { }
}

public sealed class DownloadHandlerBuffer : DownloadHandler { }

public class AsyncOperation
{
    Action<AsyncOperation>? _completed;
    public bool isDone { get; internal set; }

    /// <summary>As in Unity, a handler added once the operation is done runs at once.</summary>
    public event Action<AsyncOperation> completed
    {
        add { if (isDone) value(this); else _completed += value; }
        remove => _completed -= value;
    }

    internal void Complete()
    {
        isDone = true;
        _completed?.Invoke(this);
    }
}

public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

public sealed class UnityWebRequest : IDisposable
{
    public const string kHttpVerbPOST = "POST";
    readonly string _url, _method;

    public UnityWebRequest(string url, string method)
    {
        _url = url;
        _method = method;
    }

    public UploadHandler? uploadHandler { get; set; }
    public DownloadHandler? downloadHandler { get; set; }
    public int timeout { get; set; }
    string _contentType = "";

    public void SetRequestHeader(string name, string value)
    {
        if (name == "Content-Type") _contentType = value;
    }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        var body = uploadHandler is null ? "" : Encoding.UTF8.GetString(uploadHandler.Data);
        Console.WriteLine($"[Web request] {_method} {_url} ({_contentType}) {body}");
        var op = new UnityWebRequestAsyncOperation();
        // The operation is done before this returns, whereas Unity finishes it on a later frame,
        // so a completed handler runs at once; no response arrives and timeout is ignored.
        op.Complete();
        return op;
    }

    public void Dispose()
    {
        uploadHandler?.Dispose();
        downloadHandler?.Dispose();
    }
}
