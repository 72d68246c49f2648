/*
 * Native Windows CryptoAPI constants: provider-parameter identifiers and subject alternative name
 * kinds, plus using aliases that map native typedefs onto .NET integer types.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CRYPT_DECODE_ALLOC_AND_SIGN_FLAGS = System.UInt32;
using CRYPT_ENCODE_ALLOC_FLAGS = System.UInt32;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using CERT_VE_UINT64 = System.UInt64;

namespace Cyvoto.CertManager
{
    /// <summary>
    /// These values are dwParam identifiers for CryptGetProvParam. Numbers with no member, such as
    /// 11 to 15, have no name here, so casting one yields an unnamed enum value.
    /// </summary>
    internal enum CryptGetProvParamType
    {
        PP_ENUMALGS = 1,
        PP_ENUMCONTAINERS = 2,
        PP_IMPTYPE = 3,
        PP_NAME = 4,
        PP_VERSION = 5,
        PP_CONTAINER = 6,
        PP_CHANGE_PASSWORD = 7,
        PP_KEYSET_SEC_DESCR = 8,
        PP_CERTCHAIN = 9,
        PP_KEY_TYPE_SUBTYPE = 10,
        PP_PROVTYPE = 16,
        PP_KEYSTORAGE = 17,
        PP_APPLI_CERT = 18,
        PP_SYM_KEYSIZE = 19,
        PP_SESSION_KEYSIZE = 20,
        PP_UI_PROMPT = 21,
        PP_ENUMALGS_EX = 22,
        PP_ENUMMANDROOTS = 25,
        PP_ENUMELECTROOTS = 26,
        PP_KEYSET_TYPE = 27,
        PP_ADMIN_PIN = 31,
        PP_KEYEXCHANGE_PIN = 32,
        PP_SIGNATURE_PIN = 33,
        PP_SIG_KEYSIZE_INC = 34,
        PP_KEYX_KEYSIZE_INC = 35,
        PP_UNIQUE_CONTAINER = 36,
        PP_SGC_INFO = 37,
        PP_USE_HARDWARE_RNG = 38,
        PP_KEYSPEC = 39,
        PP_ENUMEX_SIGNING_PROT = 40,
        PP_CRYPT_COUNT_KEY_USE = 41,
    }

    /// <summary>
    /// Specify subject alternative name
    /// </summary>
    public enum AlternateNameType
    {
        /// <summary>
        /// Members 1 to 9 are each one more than the context tag of the matching X.509 GeneralName
        /// choice; for example, DnsName is 3 for dNSName [2]. None = 0 has no GeneralName
        /// counterpart.
        /// </summary>
        None = 0,
        OtherName = 1,
        Rfc822Name = 2,
        DnsName = 3,
        X400Address = 4,
        DirectoryName = 5,
        EdiPartyName = 6,
        Url = 7,
        IPAddress = 8,
        RegisteredId = 9,
    }

}
