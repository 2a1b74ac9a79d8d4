/*
 * Declares a COM interface, embedded as an interop type, for reading one MIME entity: its content
 * type, text, headers, boundary strings, transfer encoding and preamble, plus two calls that
 * return other entities of the same interface. Every member is dispatched to the COM object rather
 * than run in managed code, and only Preamble can be written. Disabling warning 1591 silences the
 * compiler's missing XML documentation warnings for these public members.
 */
#pragma warning disable 1591

namespace Domino {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// The GUID names the COM interface, and TypeIdentifier marks it as an embedded interop type,
    /// so it is matched to other copies by that GUID rather than by assembly. No InterfaceType is
    /// given, so the runtime treats it as a dual interface and binds calls by declaration order;
    /// reordering or inserting members shifts the slot each one calls.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("2913157E-2EED-1069-BF5D-00DD011186B7")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public interface IMIMEEntity {


        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        string ContentType {
            // InternalCall marks the getter as having no managed body; with ComImport on the
            // interface, the call is routed to the COM object.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
        string ContentAsText {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(1610743811)]
        string Headers {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743811)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// The returned interface pointer is wrapped in a runtime callable wrapper typed as
        /// NotesMIMEEntity.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743813)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Domino.NotesMIMEEntity GetFirstChildEntity();

        [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
        string BoundaryStart {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(1610743817)]
        string BoundaryEnd {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743817)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// No MarshalAs is given, so the enum crosses COM as its underlying integer, one of the
        /// MIME_ENCODING values.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743819)]
        Domino.MIME_ENCODING Encoding {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743819)]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610743821)]
        string Preamble {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743821)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            // This is the only setter on the interface; the In attribute marks the BSTR as passed
            // one way, into the COM object.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743821)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Omitting the argument passes SEARCH_DEPTH (1723) as a compile-time default baked into
        /// each call site; callers must pass SEARCH_BREADTH (1724) explicitly for the other order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743831)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Domino.NotesMIMEEntity GetNextEntity([System.Runtime.InteropServices.InAttribute()]Domino.SEARCH_PATH lSearchPath = Domino.SEARCH_PATH.SEARCH_DEPTH);
    }
}
