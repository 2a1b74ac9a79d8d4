/*
 * Lists the transfer encodings Encoding can report; the explicit numbers are what cross COM, so
 * they must not be renumbered.
 */
namespace Domino {
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("29131520-2eed-1069-bf5d-00dd011186b7", "Domino.MIME_ENCODING")]
    public enum MIME_ENCODING {
        
        ENC_NONE = 1725,
        
        ENC_QUOTED_PRINTABLE = 1726,
        
        ENC_BASE64 = 1727,
        
        ENC_IDENTITY_7BIT = 1728,
        
        ENC_IDENTITY_8BIT = 1729,
        
        ENC_IDENTITY_BINARY = 1730,
        
        ENC_EXTENSION = 1731,
    }
}
