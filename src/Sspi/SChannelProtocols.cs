namespace Expand.Net.Sspi
{
	internal enum SChannelProtocols : long
	{
		//SSL 2.0 Server-side
		SP_PROT_SSL2_SERVER = 0x00000004,
		//SSL 2.0 Client-side
		SP_PROT_SSL2_CLIENT = 0x00000008,
		//SSL 3.0 Server-side
		SP_PROT_SSL3_SERVER = 0x00000010,
		//SSL 3.0 Client-side
		SP_PROT_SSL3_CLIENT = 0x00000020,
		//TLS 1.0 Server-side
		SP_PROT_TLS1_SERVER = 0x00000040,
		//TLS 1.0 Client-side
		SP_PROT_TLS1_CLIENT = 0x00000080,
		//TLS 1.1 Server-side
		SP_PROT_TLS1_1_SERVER = 0x00000100,
		//TLS 1.1 Client-side
		SP_PROT_TLS1_1_CLIENT = 0x00000200
	}
}
