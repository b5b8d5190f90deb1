// Stand-in for SplitMediaLabs.Xsplit.AddinFramework, part of XSplit's add-in SDK, which ships with
// the host and is served by no registry: only the members that the Lorvetec add-in calls.
namespace SplitMediaLabs.Xsplit.AddinFramework
{
    public interface IAddinHost
    {
        string GetProperty(string name);

        object CallFunction2(string name, params object[] args);
    }

    public static class Utility
    {
        // the host pumps its window's messages here and answers true when the wait must end;
        // this stand-in has no window, so it never ends the wait
        public static bool DoEvents()
        {
            return false;
        }
    }
}
