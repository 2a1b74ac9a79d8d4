/*
 * Gives the two traversal orders GetNextEntity accepts, as the integers sent over COM.
 */
namespace Domino {
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("29131520-2eed-1069-bf5d-00dd011186b7", "Domino.SEARCH_PATH")]
    public enum SEARCH_PATH {
        
        SEARCH_DEPTH = 1723,
        
        SEARCH_BREADTH = 1724,
    }
}
