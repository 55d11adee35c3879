/*
 * The channel between the program and its elevated copy. The caller creates a named pipe, bound to
 * a fresh nonce, that only its own SID may open, and relaunches itself with that nonce. The
 * elevated copy connects, checks that the process at the other end runs the same executable, reads
 * one request and writes back one result. Each message is a 4-byte length followed by UTF-8 JSON.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ContextMenuManager.Services;

public static class ElevationProtocol
{
    private const int ConnectTimeoutMilliseconds = 5000;

    public static NamedPipeServerStream CreateServer(string nonce, SecurityIdentifier callerSid)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            callerSid,
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return new NamedPipeServerStream(
            GetPipeName(nonce),
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security);
    }

    /// <summary>
    /// Refuses a nonce that is not the 32 hex digits the caller made, and a server process that
    /// runs another executable than this one.
    /// </summary>
    public static NamedPipeClientStream ConnectClientAndValidateServer(string nonce)
    {
        if (nonce is null || nonce.Length != 32 || !nonce.All(Uri.IsHexDigit))
            throw new ArgumentException("提升请求标识无效。", nameof(nonce));

        var client = new NamedPipeClientStream(".", GetPipeName(nonce), PipeDirection.InOut);
        try
        {
            client.Connect(ConnectTimeoutMilliseconds);
            if (!GetNamedPipeServerProcessId(client.SafePipeHandle, out var serverProcessId))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            using var server = Process.GetProcessById((int)serverProcessId);
            using var current = Process.GetCurrentProcess();
            if (!string.Equals(server.MainModule.FileName, current.MainModule.FileName, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("管道另一端不是本程序。");

            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public static void WriteRequest(Stream server, ElevatedToggleRequest request) =>
        WriteMessage(server, request);

    /// <summary>
    /// Refuses an expired request first, then one made by another user.
    /// </summary>
    public static ElevatedToggleRequest ReadRequest(Stream pipe)
    {
        var request = ReadMessage<ElevatedToggleRequest>(pipe);
        var now = DateTime.UtcNow.Ticks;
        if (now < request.CreatedAtUtcTicks || now > request.ExpiresAtUtcTicks)
            throw new InvalidDataException("提升请求已过期。");

        if (!string.Equals(request.CallerSid, WindowsIdentity.GetCurrent().User?.Value, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("提升请求不是由当前用户发起的。");

        return request;
    }

    public static void WriteResult(Stream pipe, ElevatedToggleRequest request, MutationResult result) =>
        WriteMessage(pipe, new ResultMessage
        {
            Nonce = request.Nonce,
            Success = result.Success,
            Message = result.Message,
            BackupPath = result.BackupPath
        });

    /// <summary>
    /// Refuses a reply that carries another nonce than the request's.
    /// </summary>
    public static MutationResult ReadResult(Stream server, ElevatedToggleRequest request)
    {
        var message = ReadMessage<ResultMessage>(server);
        if (!string.Equals(message.Nonce, request.Nonce, StringComparison.Ordinal))
            throw new InvalidDataException("管理员进程返回的结果与请求不匹配。");

        return new MutationResult(message.Success, message.Message, message.BackupPath);
    }

    private static string GetPipeName(string nonce) => "ContextMenuManager-" + nonce;

    private static void WriteMessage(Stream stream, object message)
    {
        var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(message));
        stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    private static T ReadMessage<T>(Stream stream)
    {
        var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
        return new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(ReadExactly(stream, length)));
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var offset = 0; offset < count;)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read == 0)
                throw new EndOfStreamException("管道在消息结束前关闭。");
            offset += read;
        }

        return buffer;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    private sealed class ResultMessage
    {
        public string Nonce { get; set; } = string.Empty;

        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        public string? BackupPath { get; set; }
    }
}
