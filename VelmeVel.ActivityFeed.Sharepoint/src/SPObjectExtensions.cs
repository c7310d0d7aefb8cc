/*
 * Maps SharePoint lists, webs, site collections and users to activity feed topics keyed by the
 * object kind, a slash and its ID, for example SPUser/ followed by the user's integer ID or
 * SPList/ followed by the list's GUID. A null argument throws ArgumentNullException.
 */
using System;
using Microsoft.SharePoint;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    public static class SPObjectExtensions
    {
        public static Topic AsTopic(this SPList list)
        {
            if (list == null) throw new ArgumentNullException("list");

            return new Topic("SPList/" + list.ID);
        }

        public static Topic AsTopic(this SPWeb web)
        {
            if (web == null) throw new ArgumentNullException("web");

            return new Topic("SPWeb/" + web.ID);
        }

        public static Topic AsTopic(this SPSite site)
        {
            if (site == null) throw new ArgumentNullException("site");

            return new Topic("SPSite/" + site.ID);
        }

        public static Topic AsTopic(this SPUser user)
        {
            if (user == null) throw new ArgumentNullException("user");

            return new Topic("SPUser/" + user.ID);
        }
    }
}
