/*
 * Extension methods on IClient that return the outer object's current package cast to a page
 * fragment, or the outer object's root page.
 */
using Quaratia.DocumentModel;

namespace Quaratia.Component
{
    public static class ClientFunctions
    {
        public static PageFragment OuterObjectPageFragment(this IClient client)
        {
            return (PageFragment)client.OuterObject.CurrentPackage();
        }

        public static PageFragment RootPage(this IClient client)
        {
            return client.OuterObject.RootPage();
        }
    }
}
