using System;
using Microsoft.SharePoint;
using System.Diagnostics.Contracts;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    public static class SPObjectExtensions
    {
        /// <summary>
        /// Topic keys are the object kind plus its ID, for example "SPList/" followed by the list
        /// GUID; feed subscriptions depend on this exact format.
        /// </summary>
        public static Topic AsTopic(this SPList list)
        {
            Contract.Requires<ArgumentNullException>(list != null);

            return new Topic("SPList/" + list.ID);
        }

        public static Topic AsTopic(this SPWeb web)
        {
            Contract.Requires<ArgumentNullException>(web != null);

            return new Topic("SPWeb/" + web.ID);
        }

        public static Topic AsTopic(this SPSite site)
        {
            Contract.Requires<ArgumentNullException>(site != null);

            return new Topic("SPSite/" + site.ID);
        }

        public static Topic AsTopic(this SPUser user)
        {
            Contract.Requires<ArgumentNullException>(user != null);

            // User IDs are integers scoped to a site collection, so this key alone is not unique
            // across site collections.
            return new Topic("SPUser/" + user.ID);
        }
    }
}
