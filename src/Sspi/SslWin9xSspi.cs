/*
 * Declares managed entry points into schannel.dll for the SSPI calls a TLS channel uses: acquiring
 * credentials, running the handshake, querying sizes, encrypting and decrypting messages, and
 * releasing handles and buffers. Credential and context handles travel as ref long values that the
 * native side writes and later calls read, so a caller keeps the same long variables from acquire
 * through delete or free. Overloads differ only in whether a pointer argument is a ref struct or
 * an IntPtr, which lets callers pass IntPtr.Zero where the native call accepts a null pointer.
 * Every import sets SetLastError, so Marshal.GetLastWin32Error can be read after a failed call.
 */
namespace Expand.Net.Sspi
{
using System;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// SuppressUnmanagedCodeSecurity removes the per-call stack walk for unmanaged-code permission, and
/// ComVisible(false) keeps the class out of COM exposure.
/// </summary>
[ComVisible(false)]
[SuppressUnmanagedCodeSecurity]
internal sealed class SslWin9xSspi
{
    /// <summary>
    /// Continues a server handshake with an existing context; newContext receives the updated
    /// handle while outputBuffer receives any token to send back.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcceptSecurityContext(ref long credentialHandle,
        ref long context, ref SecBufferDesc inputBuffer, int requirements,
        int targetDataRep, ref long newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    /// <summary>
    /// IntPtr context and input let the call run with no prior context and no input descriptor.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcceptSecurityContext(ref long credentialHandle,
        IntPtr context, IntPtr inputBuffer, int requirements,
        int targetDataRep, ref long newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    /// <summary>
    /// Null context with a real input descriptor, for accepting the first token received from a
    /// client.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcceptSecurityContext(ref long credentialHandle,
        IntPtr context, ref SecBufferDesc inputBuffer, int requirements,
        int targetDataRep, ref long newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    /// <summary>
    /// Passing IntPtr for newContext means no new handle is written back while the existing context
    /// is reused.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcceptSecurityContext(ref long credentialHandle,
        ref long context, IntPtr inputBuffer, int requirements,
        int targetDataRep, IntPtr newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int ApplyControlToken(ref long contextHandle,
        ref SecBufferDesc input);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int CompleteAuthToken(ref long contextHandle,
        [In] ref SecBufferDesc token);

    /// <summary>
    /// The three AcquireCredentialsHandleA overloads pick the authdata shape: an AuthIdentity, a
    /// null pointer, or an SChannelCred; the strings marshal as ANSI because DllImport defaults to
    /// CharSet.Ansi.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcquireCredentialsHandleA(string principal,
        string moduleName, int usage, int logonID, ref AuthIdentity authdata,
        int keyCallback, int keyArgument, ref long handle,
        ref long timestamp);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcquireCredentialsHandleA(string principal,
        string moduleName, int usage, int logonID, IntPtr nullAuthData,
        int keyCallback, int keyArgument, ref long handle,
        ref long timestamp);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int AcquireCredentialsHandleA(string principal,
        string moduleName, int usage, int logonID, ref SChannelCred authdata,
        int keyCallback, int keyArgument, ref long handle,
        ref long timestamp);

    /// <summary>
    /// pfQOP is an IntPtr so IntPtr.Zero can be passed when no quality-of-protection output is
    /// wanted.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int DecryptMessage(ref long contextHandle,
        ref SecBufferDesc message, int messageSeqNo, IntPtr pfQOP);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int DeleteSecurityContext(ref long handle);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int EncryptMessage(ref long contextHandle,
        int qualityOfProtection, ref SecBufferDesc input, int sequenceNumber);

    /// <summary>
    /// arrayptr receives native memory that is released through FreeContextBuffer after it has been
    /// read.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int EnumerateSecurityPackagesA(out int pkgnum,
        out IntPtr arrayptr);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int FreeContextBuffer(IntPtr contextBuffer);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int FreeCredentialsHandle(ref long handle);

    /// <summary>
    /// Continues a client handshake with an existing context and an input descriptor holding the
    /// server's reply.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int InitializeSecurityContextA(
        ref long credentialHandle, ref long context, string targetName,
        int requirements, int reservedI, int endianness,
        ref SecBufferDesc inputBuffer, int reservedII, ref long newContext,
        ref SecBufferDesc outputBuffer, ref int attributes,
        ref long timestamp);

    /// <summary>
    /// Same continuation but with a null target name and no input buffers.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int InitializeSecurityContextA(
        ref long credentialHandle, ref long context, IntPtr targetName,
        int requirements, int reservedI, int endianness, IntPtr inputBuffer,
        int reservedII, ref long newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    /// <summary>
    /// Null context form, for the first client call that produces the opening token.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int InitializeSecurityContextA(
        ref long credentialHandle, IntPtr context, string targetName,
        int requirements, int reservedI, int endianness, IntPtr inputBuffer,
        int reservedII, ref long newContext, ref SecBufferDesc outputBuffer,
        ref int attributes, ref long timestamp);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int QueryContextAttributes(ref long ContextHandle,
        int ulAttribute, ref IntPtr name);

    /// <summary>
    /// Fills a SecPkgContext_StreamSizes struct with the header, trailer and message sizes needed
    /// to lay out EncryptMessage buffers.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int QueryContextAttributes(ref long phContext,
        int attribute, [In] ref SecPkgContext_StreamSizes buffer);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int QueryCredentialAttributes(ref long phContext,
        int attribute, IntPtr buffer);

    /// <summary>
    /// SealMessage and UnsealMessage take the same arguments as EncryptMessage and DecryptMessage.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int SealMessage(ref long contextHandle,
        int qualityOfProtection, ref SecBufferDesc input, int sequenceNumber);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int UnsealMessage(ref long contextHandle,
        ref SecBufferDesc message, int messageSeqNo, IntPtr pfQOP);

    /// <summary>
    /// ImpersonateSecurityContext and RevertSecurityContext act on the same context handle and are
    /// called as a pair.
    /// </summary>
    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int ImpersonateSecurityContext(ref long contextHandle);

    [DllImport("schannel.dll", SetLastError = true)]
    public static extern int RevertSecurityContext(ref long contextHandle);
}
}
