/*
 * Tests the feature receiver and event receiver against the hand-built site model and the
 * in-memory document store. TestFeature supplies the connection string and the receiver type to
 * register. Raise plays SharePoint's part by creating each registered receiver from its stored
 * assembly and class names. SavedUpdates reads back committed updates. Every test shares the
 * static ActivityFeedDocumentStore.Current, so SavedUpdates filters by a list ID, which NewWeb
 * makes unique with a new Guid per list.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VelmeVel.ActivityFeed;
using VelmeVel.ActivityFeed.Sharepoint;
using Xunit;

namespace VelmeVel.Tests
{
    public class ActivityFeedTests
    {
        const string ConnectionString = "Url=http://localhost:8080;Database=Tests";

        class TestFeature : ActivityFeedFeatureReceiverBase
        {
            /// <summary>
            /// Public and settable so that a test can register another receiver class before
            /// activation, as ConnectorFailureSavesNothing does with FailingReceiver.
            /// </summary>
            public Type ReceiverType = typeof(ActivityFeedEventReceiverBase);

            protected override string GetActivityFeedConectionString()
            {
                return ConnectionString;
            }

            /// <summary>
            /// The type returned here is written into each definition's Class and Assembly, as the
            /// first test checks for the default.
            /// </summary>
            protected override Type GetEventReceiverClassName()
            {
                return ReceiverType;
            }
        }

        /// <summary>
        /// Swaps in a connector that first passes the event to the normal connector and then
        /// throws.
        /// </summary>
        public class FailingReceiver : ActivityFeedEventReceiverBase
        {
            protected override IActivityFeedSharepointConnector CreateConnector(IActivityFeedService activityFeedService)
            {
                return new FailingConnector(new ActivityFeedSharepointConnectorBase(activityFeedService));
            }
        }

        class FailingConnector : IActivityFeedSharepointConnector
        {
            readonly IActivityFeedSharepointConnector connector;

            public FailingConnector(IActivityFeedSharepointConnector connector)
            {
                this.connector = connector;
            }

            public void OnItemEvent(SPItemEventProperties properties, SPEventReceiverType eventType)
            {
                connector.OnItemEvent(properties, eventType);
                // Throwing after the inner connector has run lets the test show that an update
                // stored during a failed event is never committed.
                throw new InvalidOperationException("The feed is down.");
            }
        }

        /// <summary>
        /// Each web gets user 3 and three lists in a fixed order: a document library, a wiki
        /// library and a generic list, each with two role assignments. Tests can therefore index
        /// Lists[0] to Lists[2]. Adding the web to site.AllWebs is what lets site-scoped activation
        /// reach it.
        /// </summary>
        static SPWeb NewWeb(SPSite site)
        {
            var web = new SPWeb { ID = Guid.NewGuid(), Site = site };
            web.AllUsers.Add(new SPUser { ID = 3, LoginName = @"tests\bob" });
            foreach (var template in new[] { SPListTemplateType.DocumentLibrary, SPListTemplateType.WebPageLibrary, SPListTemplateType.GenericList })
            {
                var list = new SPList { ID = Guid.NewGuid(), BaseTemplate = template };
                list.RoleAssignments.Add(new SPRoleAssignment { Member = new SPPrincipal { LoginName = @"tests\readers" } });
                list.RoleAssignments.Add(new SPRoleAssignment { Member = new SPPrincipal { LoginName = @"tests\writers" } });
                web.Lists.Add(list);
            }
            site.AllWebs.Add(web);
            return web;
        }

        /// <summary>
        /// Returns the properties so that the same object can be passed to FeatureDeactivating.
        /// </summary>
        static SPFeatureReceiverProperties Activate(TestFeature feature, object parent)
        {
            var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = parent } };
            feature.FeatureActivated(properties);
            return properties;
        }

        static SPSite NewSite()
        {
            // A web application is needed to collect the web.config modifications made on
            // activation.
            return new SPSite { ID = Guid.NewGuid(), WebApplication = new SPWebApplication() };
        }

        // Raises the event on the list as SharePoint does, through each receiver registered for it.
        static void Raise(SPWeb web, SPList list, SPEventReceiverType eventType)
        {
            // Fixed item and user values, which ItemEventSavesOneUpdate expects to find again in
            // the saved update.
            var properties = new SPItemEventProperties
            {
                List = list,
                Web = web,
                ListItem = new SPListItem { DisplayName = "Report", Url = "Documents/Report.docx" },
                CurrentUserId = 3,
                UserLoginName = @"tests\bob"
            };
            // Only definitions of the raised type run; a list with none for it saves nothing.
            foreach (var definition in list.EventReceivers.Where(d => d.Type == eventType))
            {
                var receiver = (SPItemEventReceiver)Activator.CreateInstance(Assembly.Load(definition.Assembly).GetType(definition.Class, true));
                if (eventType == SPEventReceiverType.ItemAdded)
                    receiver.ItemAdded(properties);
                else
                    receiver.ItemUpdated(properties);
            }
        }

        static Update[] SavedUpdates(SPList list)
        {
            // A new session sees only committed updates. Filtering on the first topic, the list's
            // key, keeps out updates from other tests' lists.
            using (var session = ActivityFeedDocumentStore.Current.OpenSession())
                return session.Query<Update>().Where(u => u.Topics[0].Key == "SPList/" + list.ID).ToArray();
        }

        [Fact]
        public void ActivationOnWebHooksDocumentAndWikiLibrariesAndWritesTheConnectionString()
        {
            var site = NewSite();
            var web = NewWeb(site);

            Activate(new TestFeature(), web);

            // The first two lists are the document and wiki libraries. Each must hold an ItemAdded
            // definition and then an ItemUpdated one, both named ActivityFeedEvent, with sequence
            // 1000, asynchronous and pointing at the receiver class.
            foreach (var list in web.Lists.Take(2))
            {
                Assert.Equal(new[] { SPEventReceiverType.ItemAdded, SPEventReceiverType.ItemUpdated }, list.EventReceivers.Select(d => d.Type));
                Assert.All(list.EventReceivers, definition =>
                {
                    Assert.Equal("ActivityFeedEvent", definition.Name);
                    Assert.Equal(1000, definition.SequenceNumber);
                    Assert.Equal(SPEventReceiverSynchronization.Asynchronous, definition.Synchronization);
                    Assert.Equal(typeof(ActivityFeedEventReceiverBase).FullName, definition.Class);
                    Assert.Equal(typeof(ActivityFeedEventReceiverBase).Assembly.FullName, definition.Assembly);
                });
            }
            // The generic list is left without receivers.
            Assert.Empty(web.Lists[2].EventReceivers);
            var modifications = site.WebApplication.WebConfigModifications;
            // Activation adds exactly two modifications, and the second carries the connection
            // string as an attribute value.
            Assert.Equal(2, modifications.Count);
            Assert.Contains("connectionString='" + ConnectionString + "'", modifications[1].Value);
        }

        [Fact]
        public void SiteScopeHooksAndUnhooksEveryWeb()
        {
            var site = NewSite();
            var webs = new[] { NewWeb(site), NewWeb(site) };
            var feature = new TestFeature();

            // Activating on the site rather than on a web must hook the first list of both webs,
            // and deactivation must unhook both.
            var properties = Activate(feature, site);
            Assert.All(webs, web => Assert.Equal(2, web.Lists[0].EventReceivers.Count));

            feature.FeatureDeactivating(properties);
            Assert.All(webs, web => Assert.Empty(web.Lists[0].EventReceivers));
        }

        [Fact]
        public void DeactivationKeepsReceiversOfAnotherName()
        {
            var web = NewWeb(NewSite());
            var feature = new TestFeature();
            var properties = Activate(feature, web);
            // A definition of another name, added after activation, must survive deactivation as
            // the only one left on the first list.
            var other = web.Lists[0].EventReceivers.Add();
            other.Name = "Other";
            other.Update();

            feature.FeatureDeactivating(properties);

            Assert.Equal(new[] { other }, web.Lists[0].EventReceivers);
            Assert.Empty(web.Lists[1].EventReceivers);
        }

        [Fact]
        public void FeatureOutsideWebAndSiteDoesNothing()
        {
            var web = NewWeb(NewSite());
            var feature = new TestFeature();

            // The list collection as parent is neither a web nor a site, so activation and
            // deactivation must change neither the lists nor web.config.
            var properties = Activate(feature, web.Lists);
            feature.FeatureDeactivating(properties);

            Assert.All(web.Lists, list => Assert.Empty(list.EventReceivers));
            Assert.Empty(web.Site.WebApplication.WebConfigModifications);
        }

        [Theory]
        [InlineData(SPEventReceiverType.ItemAdded)]
        [InlineData(SPEventReceiverType.ItemUpdated)]
        public void ItemEventSavesOneUpdate(SPEventReceiverType eventType)
        {
            var web = NewWeb(NewSite());
            Activate(new TestFeature(), web);
            var list = web.Lists[0];

            // Raised on the document library, this must commit exactly one update for this list,
            // whichever event type is used.
            Raise(web, list, eventType);

            var update = Assert.Single(SavedUpdates(list));
            var content = Assert.IsType<SpListItemContent>(update.Content);
            Assert.Equal("Report", content.Title);
            Assert.Equal("Documents/Report.docx", content.Url);
            Assert.Equal(eventType, content.EventType);
            Assert.Equal(SPListTemplateType.DocumentLibrary, content.ListTemplate);
            Assert.Equal(@"tests\bob", update.UserName);
            Assert.Equal("Sharepoint", update.Application);
            // Topic keys are a type name, a slash and an ID: for list L in web W of site S by user
            // 3 they read SPList/L, SPWeb/W, SPSite/S and SPUser/3, in that order.
            Assert.Equal(new[] { "SPList/" + list.ID, "SPWeb/" + web.ID, "SPSite/" + web.Site.ID, "SPUser/3" }, update.Topics.Select(t => t.Key));
            Assert.False(update.IsPublic);
            // The groups are the list's two role-assignment members, in assignment order.
            Assert.Equal(new[] { @"tests\readers", @"tests\writers" }, update.UserGroups.Select(g => g.Name));
        }

        [Fact]
        public void ConnectorFailureSavesNothing()
        {
            var web = NewWeb(NewSite());
            Activate(new TestFeature { ReceiverType = typeof(FailingReceiver) }, web);

            // The exception escapes Raise, and SavedUpdates then finds nothing for the list.
            Assert.Throws<InvalidOperationException>(() => Raise(web, web.Lists[0], SPEventReceiverType.ItemAdded));

            Assert.Empty(SavedUpdates(web.Lists[0]));
        }
    }
}
