/*
 * Declares the embedded COM interface for a session object: a readable and writable ConvertMime
 * flag, the user name, and calls that open a database by server and file, initialize the session
 * with an optional password, and create a DXL exporter. Every member is a COM call with no managed
 * body, bound through the runtime callable wrapper.
 */
#pragma warning disable 1591

namespace Domino {
    using System.Runtime.InteropServices;
    using System.Reflection;
    
    
    /// <summary>
    /// DefaultMember names UserName, matching its DispId 0, so late-bound callers asking for the
    /// object's default value get the user name.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("29131578-2EED-1069-BF5D-00DD011186B7")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Reflection.DefaultMemberAttribute("UserName")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public interface ISession {

        [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
        bool ConvertMime {
            // A bool on a COM interface marshals as VARIANT_BOOL by default, so no MarshalAs is
            // needed.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
            get;
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1610743816)]
            [param: System.Runtime.InteropServices.InAttribute()]
            set;
        }

        [System.Runtime.InteropServices.DispIdAttribute(0)]
        string UserName {
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Both strings go in as BSTRs; bCreateonfail defaults to true at call sites that omit it,
        /// so a caller wanting the opposite must pass false explicitly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743841)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Domino.NotesDatabase GetDatabase([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]string pServer, [System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]string pFile, [System.Runtime.InteropServices.InAttribute()]bool bCreateonfail = true);

        /// <summary>
        /// The default password argument is compiled into each calling assembly, so changing it
        /// here affects only code rebuilt against this interface.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743845)]
        void Initialize([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]string pPassword = "");
        
        /// <summary>
        /// The exporter comes back as a COM interface pointer wrapped for managed use.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1610743855)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        Domino.NotesDXLExporter CreateDXLExporter();
    }
}
