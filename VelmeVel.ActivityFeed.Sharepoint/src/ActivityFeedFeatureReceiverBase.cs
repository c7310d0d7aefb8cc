/*
 * Attaches asynchronous item event receivers to document and web-page libraries when the feature
 * is activated, removes them when it is deactivated, and on activation writes the activity feed
 * connection string into the web application's web.config. Activation walks either the single web
 * the feature is scoped to or every web in the site collection, adds an ItemAdded and an
 * ItemUpdated receiver to each qualifying list, then calls SetConnectionString. Deactivation finds
 * receivers by the shared name constant and deletes them. Subclasses supply the connection string
 * and may change the registered receiver class and which lists qualify. Errors in both paths are
 * traced rather than rethrown.
 */
using System;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using System.Reflection;

namespace VelmeVel.ActivityFeed.Sharepoint
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>

    public abstract class ActivityFeedFeatureReceiverBase : SPFeatureReceiver
    {
        /// <summary>
        /// Name given to every receiver this class registers; RemoveEvents matches on the name
        /// alone, so any receiver with this name is deleted on deactivation, whatever class it
        /// points to.
        /// </summary>
        const string ActivityFeedEventName = "ActivityFeedEvent";
        /// <summary>
        /// Return connection string for the database
        /// </summary>
        protected abstract string GetActivityFeedConectionString();

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // A web-scoped feature has an SPWeb parent; otherwise the parent must be an
                // SPSite, and any other parent type ends activation with an SPException that the
                // catch below logs.
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web == null)
                {
                    SPSite site = properties.Feature.Parent as SPSite;
                    if (site == null)
                        throw new SPException("Cannot activate feature");
                    // Each web taken from AllWebs is disposed once its lists are processed; the
                    // web taken directly from the feature parent in the else branch is not wrapped
                    // in using.
                    foreach (SPWeb spWeb in site.AllWebs)
                    using (spWeb)
                    {
                        SPListCollection lstCollection = spWeb.Lists;
                        AddEventReceiversToLists(lstCollection);
                    }
                }
                else
                {
                    SPListCollection lstCollection = web.Lists;
                    AddEventReceiversToLists(lstCollection);
                }
                // Runs only after receivers have been added to every list; if any list throws,
                // this step is skipped and no connection string is written.
                SetConnectionString(properties);
            }
            catch (Exception ex)
            {
                // Exceptions are written to the trace log and not rethrown, so FeatureActivated
                // returns normally even when the work stopped partway.
                SPDiagnosticsService.Local.WriteTrace(0,
                    new SPDiagnosticsCategory("ActivityFeed", TraceSeverity.Unexpected, EventSeverity.Error),
                        TraceSeverity.Unexpected, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds two definitions to each list that passes CanAddList, one for ItemAdded and one for
        /// ItemUpdated, both pointing at the type from GetEventReceiverClassName and both carrying
        /// the shared name.
        /// </summary>
        void AddEventReceiversToLists(SPListCollection lstCollection)
        {
            for (int cnt = 0; cnt < lstCollection.Count; cnt++)
            {
                SPList list = lstCollection[cnt];

                if (CanAddList(list))
                {
                    foreach (SPEventReceiverType type in
                        new[] { SPEventReceiverType.ItemAdded, SPEventReceiverType.ItemUpdated })
                    {
                        SPEventReceiverDefinition definition = list.EventReceivers.Add();

                        Type eventReceiverType = GetEventReceiverClassName();
                        definition.Assembly = eventReceiverType.Assembly.FullName;
                        definition.Class = eventReceiverType.FullName;
                        definition.Name = ActivityFeedEventName;
                        definition.Type = type;
                        definition.SequenceNumber = 1000;
                        // Asynchronous receivers run after the item change has been saved and do
                        // not hold up the request that made it.
                        definition.Synchronization = SPEventReceiverSynchronization.Asynchronous;
                        // Update persists the definition; without this call the added receiver is
                        // not saved to the list.
                        definition.Update();
                    }
                }
            }
        }

        /// <summary>
        /// The assembly full name and type full name of this type are stored on each definition, so
        /// an override must return a type SharePoint can load as an item event receiver.
        /// </summary>
        protected virtual Type GetEventReceiverClassName()
        {
            return typeof(ActivityFeedEventReceiverBase);
        }

        /// <summary>
        /// Default filter: only document libraries and web page libraries get receivers, and every
        /// other list template is skipped.
        /// </summary>
        protected virtual bool CanAddList(SPList list)
        {
            return list.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                list.BaseTemplate == SPListTemplateType.WebPageLibrary;
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWeb web = properties.Feature.Parent as SPWeb;
                if (web == null)
                {
                    SPSite site = properties.Feature.Parent as SPSite;
                    if (site == null)
                        throw new SPException("Cannot uninstall feature");
                    // Each web is fetched from AllWebs by index, has its receivers removed and is
                    // disposed before the next one is fetched.
                    for (int cnt = 0; cnt < site.AllWebs.Count; cnt++)
                    {
                        web = site.AllWebs[cnt];
                        using (web)
                            RemoveEvents(web);
                    }
                }
                else
                {
                    RemoveEvents(web);
                }
            }
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(0,
                    new SPDiagnosticsCategory("ActivityFeedFeatureReceiverBase", TraceSeverity.Unexpected, EventSeverity.Error),
                        TraceSeverity.Unexpected, ex.Message, ex.StackTrace);
            }
        }

        static void RemoveEvents(SPWeb web)
        {
            for (int cnt = 0; cnt < web.Lists.Count; cnt++)
            {
                SPList list = web.Lists[cnt];
                // The index advances only when nothing is deleted, because Delete shrinks the
                // collection and shifts the next receiver into slot i. For receivers [A,
                // ActivityFeedEvent, ActivityFeedEvent, B], i stays at 1 through two deletes, then
                // moves past B, leaving [A, B].
                for (int i = 0; i < list.EventReceivers.Count; )
                {
                    if (list.EventReceivers[i].Name == ActivityFeedEventName)
                        list.EventReceivers[i].Delete();
                    else
                        i++;
                }
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Registers two web.config modifications on the web application that owns the feature's
        /// site or web. The first ensures a connectionStrings section exists under configuration,
        /// and the second ensures an add element named ActivityFeed holding the subclass's
        /// connection string. Both carry this assembly's full name as owner and use sequence 100.
        /// </summary>
        private void SetConnectionString(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp;

            var site = properties.Feature.Parent as SPSite;
            if (site != null)
            {
                webApp = site.WebApplication;
            }
            else
            {
                var web = properties.Feature.Parent as SPWeb;
                if (web == null)
                {
                    throw new SPException("Cannot setup connectionstring");
                }
                webApp = web.Site.WebApplication;
            }

            var connectionStringsModification = new SPWebConfigModification();
            connectionStringsModification.Path = "configuration";
            connectionStringsModification.Name = "connectionStrings";
            connectionStringsModification.Value = "<connectionStrings> </connectionStrings>";
            connectionStringsModification.Owner = Assembly.GetExecutingAssembly().FullName;
            connectionStringsModification.Sequence = 100;
            // EnsureSection creates the section only when it is absent, so existing connection
            // strings are kept.
            connectionStringsModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
            webApp.WebConfigModifications.Add(connectionStringsModification);

            var connectionStringAddModification = new SPWebConfigModification();
            connectionStringAddModification.Path = "configuration/connectionStrings";
            connectionStringAddModification.Name = "add[@name='ActivityFeed']";
            connectionStringAddModification.Value = string.Format(CultureInfo.InvariantCulture,
                "<add name='ActivityFeed' connectionString='{0}' /> ",
                GetActivityFeedConectionString());
            connectionStringAddModification.Owner = Assembly.GetExecutingAssembly().FullName;
            connectionStringAddModification.Sequence = 100;
            // EnsureChildNode locates the existing node through the Name XPath
            // add[@name='ActivityFeed'], so Name must keep selecting the element that Value
            // produces.
            connectionStringAddModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
            webApp.WebConfigModifications.Add(connectionStringAddModification);

            var webService = SPFarm.Local.Services.GetValue<SPWebService>();

            // The web application is updated first so the added modifications are saved before the
            // farm web service applies them to the web.config files.
            webApp.Update();
            webService.ApplyWebConfigModifications();
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
