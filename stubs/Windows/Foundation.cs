// Stand-in for the Windows Runtime (Windows.Foundation and Windows.Foundation.Metadata), which
// this machine lacks: only the members that the project calls.
using System;
using System.Linq;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// Whether a type of that full name is loaded.
        /// </summary>
        public static bool IsTypePresent(string typeName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetType(typeName) != null);
        }
    }
}
