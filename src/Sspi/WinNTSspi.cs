/*
 * Declares P/Invoke bindings to the SSPI functions exported by security.dll, so managed code can
 * acquire credentials, negotiate a security context, protect messages and release the handles
 * afterwards. Credential and context handles and expiry timestamps cross the boundary as ref long
 * values that the native side fills in, and each function returns its SSPI status code as an int.
 * Several functions have overloads that differ only in whether an argument is a ref struct or an
 * IntPtr, so callers can pass IntPtr.Zero where the native parameter is optional. The usual order
 * is AcquireCredentialsHandleW, then repeated Initialize or Accept calls, then message calls, and
 * finally DeleteSecurityContext and FreeCredentialsHandle.
 */
namespace Expand.Net.Sspi
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Class to hold all the Windows NT SSPI interop functions.
    /// </summary>
    [ComVisible(false)]
    [SuppressUnmanagedCodeSecurity]
    internal sealed class WinNTSspi
    {
        #region Security Function imports

        /// <summary>
        /// Server-side handshake step for continuing calls: an existing context goes in by ref, the
        /// client token goes in through inputBuffer, and the reply token comes back in
        /// outputBuffer. The int result is the SSPI status, which tells the caller whether to send
        /// outputBuffer and call again.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcceptSecurityContext", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcceptSecurityContext(ref long credentialHandle, ref long context, [In, Out] ref SecBufferDesc inputBuffer, [In] int requirements, [In] int targetDataRep, [In, Out] ref long newContext, [In, Out] ref SecBufferDesc outputBuffer, [In, Out] ref int attributes, [In, Out] ref long timestamp);

        /// <summary>
        /// Overload for calls with no existing context and no input descriptor. Passing IntPtr.Zero
        /// for both lets the native side treat them as absent, which a ref parameter cannot
        /// express.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcceptSecurityContext", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcceptSecurityContext(ref long credentialHandle, IntPtr context, IntPtr inputBuffer, [In] int requirements, [In] int targetDataRep, [In, Out] ref long newContext, [In, Out] ref SecBufferDesc outputBuffer, [In, Out] ref int attributes, [In, Out] ref long timestamp);

        /// <summary>
        /// First-call overload: there is no prior context yet (IntPtr.Zero), but the client's first
        /// token is already in inputBuffer, and the new handle is written to newContext.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcceptSecurityContext", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcceptSecurityContext(ref long credentialHandle, IntPtr context, [In, Out] ref SecBufferDesc inputBuffer, [In] int requirements, [In] int targetDataRep, [In, Out] ref long newContext, [In, Out] ref SecBufferDesc outputBuffer, [In, Out] ref int attributes, [In, Out] ref long timestamp);

        /// <summary>
        /// Overload taking the context by ref while input and newContext are raw pointers. Passing
        /// IntPtr.Zero for newContext means no separate handle is written back.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcceptSecurityContext", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcceptSecurityContext(ref long credentialHandle, ref long context, IntPtr inputBuffer, [In] int requirements, [In] int targetDataRep, [In] IntPtr newContext, [In, Out] ref SecBufferDesc outputBuffer, [In, Out] ref int attributes, [In, Out] ref long timestamp);

        /// <summary>
        /// Applies a control token from the peer to an existing context, with the token supplied in
        /// the input descriptor.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int ApplyControlToken([In] ref long contextHandle, [In, Out] ref SecBufferDesc input);

        /// <summary>
        /// Finishes an authentication token for packages that report a complete-needed status from
        /// the Initialize or Accept calls. It must run on the same context before that token is
        /// sent.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CompleteAuthToken([In] ref long contextHandle, [In] ref SecBufferDesc token);

        /// <summary>
        /// Acquires a credential handle using an explicit AuthIdentity structure, writing the
        /// handle and its expiry into the two ref long arguments.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcquireCredentialsHandleW(
            [In] string principal,
            [In] string moduleName,
            [In] int usage,
            [In] int logonID,
            [In] ref AuthIdentity authdata,
            [In] int keyCallback,
            [In] int keyArgument,
            [In, Out] ref long handle,
            [In, Out] ref long timestamp);

        /// <summary>
        /// Same entry point, with nullAuthData passed as IntPtr.Zero so the package uses the
        /// current security principal's credentials.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcquireCredentialsHandleW(
            [In] string principal,
            [In] string moduleName,
            [In] int usage,
            [In] int logonID,
            [In] IntPtr nullAuthData,
            [In] int keyCallback,
            [In] int keyArgument,
            [In, Out] ref long handle,
            [In, Out] ref long timestamp);

        /// <summary>
        /// Same entry point, with Schannel-specific credential data passed by ref in place of
        /// AuthIdentity.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "AcquireCredentialsHandleW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int AcquireCredentialsHandleW(
            [In] string principal,
            [In] string moduleName,
            [In] int usage,
            [In] int logonID,
            [In] ref SChannelCred authdata,
            [In] int keyCallback,
            [In] int keyArgument,
            [In, Out] ref long handle,
            [In, Out] ref long timestamp);

        /// <summary>
        /// Decrypts in place: the buffers in message are rewritten by the package, so the caller
        /// reads the plaintext back from the same descriptor after the call.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int DecryptMessage([In] ref long contextHandle, [In, Out] ref SecBufferDesc message, [In] int messageSeqNo, [In] IntPtr pfQOP);

        /// <summary>
        /// Releases a context handle produced by the Initialize or Accept calls. After this, the
        /// handle must not be passed to any message or query call.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int DeleteSecurityContext([In] ref long handle);

        /// <summary>
        /// Encrypts the descriptor's buffers in place, filling any header and trailer buffers that
        /// the caller has sized beforehand.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int EncryptMessage([In] ref long contextHandle, [In] int qualityOfProtection, [In, Out] ref SecBufferDesc input, [In] int sequenceNumber);

        /// <summary>
        /// Returns a package count and a pointer to an array allocated by SSPI. The caller must
        /// release that pointer with FreeContextBuffer once it has read the array.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int EnumerateSecurityPackagesW(out int pkgnum, out IntPtr arrayptr);

        /// <summary>
        /// Frees memory that SSPI allocated on the caller's behalf, such as the package array above
        /// or buffers returned by attribute queries.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int FreeContextBuffer([In] IntPtr contextBuffer);

        /// <summary>
        /// Releases a credential handle from AcquireCredentialsHandleW, normally after every
        /// context built on it has been deleted.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int FreeCredentialsHandle([In] ref long handle);

        /// <summary>
        /// Client-side handshake step for continuing calls: the prior context goes in by ref, and
        /// the server token goes in through inputBuffer. The reply token is written to
        /// outputBuffer, and the status tells whether another round is needed.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int InitializeSecurityContextW(
            [In, Out] ref long credentialHandle,
            [In, Out] ref long context,
            [In] string targetName,
            [In] int requirements,
            [In] int reservedI,
            [In] int endianness,
            [In, Out] ref SecBufferDesc inputBuffer,
            [In] int reservedII,
            [In, Out] ref long newContext,
            [In, Out] ref SecBufferDesc outputBuffer,
            [In, Out] ref int attributes,
            [In, Out] ref long timestamp);

        /// <summary>
        /// First client call: no context and no input token exist yet, so both go in as
        /// IntPtr.Zero, and the new handle lands in newContext.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int InitializeSecurityContextW(
            [In, Out] ref long credentialHandle,
            IntPtr context,
            [In] string targetName,
            [In] int requirements,
            [In] int reservedI,
            [In] int endianness,
            [In] IntPtr inputBuffer,
            [In] int reservedII,
            [In, Out] ref long newContext,
            [In, Out] ref SecBufferDesc outputBuffer,
            [In, Out] ref int attributes,
            [In, Out] ref long timestamp);

        /// <summary>
        /// Overload where targetName is a raw pointer, so the caller can pass IntPtr.Zero instead
        /// of a string, with the context by ref and no input token.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, EntryPoint = "InitializeSecurityContextW", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int InitializeSecurityContextW(
            [In, Out] ref long credentialHandle,
            [In, Out] ref long context,
            IntPtr targetName,
            [In] int requirements,
            [In] int reservedI,
            [In] int endianness,
            [In] IntPtr inputBuffer,
            [In] int reservedII,
            [In, Out] ref long newContext,
            [In, Out] ref SecBufferDesc outputBuffer,
            [In, Out] ref int attributes,
            [In, Out] ref long timestamp);

        /// <summary>
        /// Query form for attributes where the package writes a pointer into name; memory allocated
        /// this way is released with FreeContextBuffer.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int QueryContextAttributes(
            [In] ref long ContextHandle,
            [In] int ulAttribute,
            [In, Out] ref IntPtr name);

        /// <summary>
        /// Query form that fills a stream-sizes structure in place, giving the header, trailer and
        /// maximum message sizes a caller needs to size the encryption buffers.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int QueryContextAttributes([In] ref long phContext, [In] int attribute, [In] ref SecPkgContext_StreamSizes buffer);

        /// <summary>
        /// Queries a credential attribute into caller-supplied memory at buffer, which must be
        /// large enough for the requested attribute.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int QueryCredentialAttributes(
            [In] ref long phContext,
            [In] int attribute,
            [In] IntPtr buffer);

        /// <summary>
        /// Older-named counterpart with the same parameter shape as EncryptMessage above.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int SealMessage([In] ref long contextHandle, [In] int qualityOfProtection, [In, Out] ref SecBufferDesc input, [In] int sequenceNumber);

        /// <summary>
        /// Older-named counterpart with the same parameter shape as DecryptMessage above.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int UnsealMessage([In] ref long contextHandle, [In, Out] ref SecBufferDesc message, [In] int messageSeqNo, [In] IntPtr pfQOP);

        /// <summary>
        /// Makes the calling thread run as the client identity of the given context until
        /// RevertSecurityContext is called.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int ImpersonateSecurityContext([In] ref long contextHandle);

        /// <summary>
        /// Ends the impersonation started by ImpersonateSecurityContext on the same context.
        /// Without it, the thread keeps running as the client.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int RevertSecurityContext([In] ref long contextHandle);

        #endregion
    }
}
