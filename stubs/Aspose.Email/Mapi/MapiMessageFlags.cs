// Stands in for Aspose.Email's Aspose.Email.Mapi.MapiMessageFlags: the MAPI PR_MESSAGE_FLAGS bits.
namespace Aspose.Email.Mapi;

[Flags]
public enum MapiMessageFlags : long
{
    MSGFLAG_READ = 0x1,
    MSGFLAG_UNMODIFIED = 0x2,
    MSGFLAG_SUBMIT = 0x4,
    MSGFLAG_UNSENT = 0x8,
    MSGFLAG_HASATTACH = 0x10,
    MSGFLAG_FROMME = 0x20,
    MSGFLAG_ASSOCIATED = 0x40,
    MSGFLAG_RESEND = 0x80,
    MSGFLAG_RN_PENDING = 0x100,
    MSGFLAG_NRN_PENDING = 0x200,
    MSGFLAG_EVERREAD = 0x400,
    MSGFLAG_ORIGIN_X400 = 0x1000,
    MSGFLAG_ORIGIN_INTERNET = 0x2000,
    MSGFLAG_ORIGIN_MISC_EXT = 0x8000,
}
