/*
 * Connects a hand-built site to the feed through the feature alone. The lists start with no event
 * receivers, so every handler comes from what FeatureActivated registers. Each handler is a fresh
 * object created from the assembly and class names in its definition. Repeating an argument turns
 * its ItemAdded into ItemUpdated. Updates are read back from ActivityFeedDocumentStore.Current
 * after all events and before deactivation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using VelmeVel.ActivityFeed.Sharepoint;

namespace VelmeVel.ActivityFeed.Example
{
    /// <summary>
    /// The deploying feature: it supplies the feed's connection string.
    /// </summary>
    class ExampleFeature : ActivityFeedFeatureReceiverBase
    {
        /// <summary>
        /// This value shows up only in the web.config modifications printed after activation; the
        /// in-memory document store never reads a connection string.
        /// </summary>
        protected override string GetActivityFeedConectionString()
        {
            return "Url=http://localhost:8080;Database=ActivityFeed";
        }
    }

    /// <summary>
    /// Does SharePoint's part on a stand-in site: activates the feature, raises an item event for
    /// each "list/title" argument through the receivers registered on that list, prints the saved
    /// updates and deactivates the feature.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // The web application collects the feature's web.config modifications; without it the
            // loop that prints them would fail on null.
            var site = new SPSite { ID = Guid.NewGuid(), WebApplication = new SPWebApplication() };
            var web = new SPWeb { ID = Guid.NewGuid(), Site = site };
            site.AllWebs.Add(web);
            var user = new SPUser { ID = 7, LoginName = @"example\alice" };
            web.AllUsers.Add(user);
            // The keys are the names accepted before the slash in an argument. Each list gets one
            // role assignment, whose member becomes the only group on updates saved from it.
            var lists = new Dictionary<string, SPList>
            {
                { "Documents", NewList(SPListTemplateType.DocumentLibrary, @"example\editors") },
                { "Wiki", NewList(SPListTemplateType.WebPageLibrary, @"example\authors") },
                { "Tasks", NewList(SPListTemplateType.GenericList, @"example\team") }
            };
            web.Lists.AddRange(lists.Values);

            var feature = new ExampleFeature();
            var properties = new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = web } };
            // With the web as parent, activation hooks ItemAdded and ItemUpdated receivers onto
            // Documents and Wiki, hooks none onto the generic Tasks list, and adds two web.config
            // modifications; the two loops below print them.
            feature.FeatureActivated(properties);
            foreach (var pair in lists)
                foreach (var definition in pair.Value.EventReceivers)
                    Console.WriteLine("receiver on {0}: {1} {2} {3} sequence {4} {5}, {6}", pair.Key, definition.Name,
                        definition.Type, definition.Synchronization, definition.SequenceNumber, definition.Class, definition.Assembly);
            foreach (var modification in site.WebApplication.WebConfigModifications)
                Console.WriteLine("web.config {0}: {1} at {2}: {3}", modification.Type, modification.Name, modification.Path, modification.Value);

            // HashSet.Add is true only for an unseen argument, so "Wiki/Home Wiki/Home" raises
            // ItemAdded and then ItemUpdated.
            var added = new HashSet<string>();
            foreach (var arg in args)
            {
                var slash = arg.IndexOf('/');
                SPList list;
                // Matching is case-sensitive and splits at the first slash: "Pages/x" prints
                // "Pages is not a list", and "documents/x" is skipped too.
                if (slash < 0 || !lists.TryGetValue(arg.Substring(0, slash), out list))
                {
                    Console.WriteLine("{0} is not a list", slash < 0 ? arg : arg.Substring(0, slash));
                    continue;
                }
                // The title is everything after the first slash and the URL is the whole argument,
                // so "Documents/Q3/plan" gives the title "Q3/plan".
                var itemProperties = new SPItemEventProperties
                {
                    List = list,
                    Web = web,
                    ListItem = new SPListItem { DisplayName = arg.Substring(slash + 1), Url = arg },
                    CurrentUserId = user.ID,
                    UserLoginName = user.LoginName
                };
                var eventType = added.Add(arg) ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated;
                // Only definitions of this event's type run, in collection order; on Tasks none
                // match, so its events save nothing.
                foreach (var definition in list.EventReceivers.Where(d => d.Type == eventType))
                {
                    // GetType with true throws if the class name cannot be resolved, instead of
                    // passing null to CreateInstance.
                    var receiver = (SPItemEventReceiver)Activator.CreateInstance(
                        Assembly.Load(definition.Assembly).GetType(definition.Class, true));
                    if (eventType == SPEventReceiverType.ItemAdded)
                        receiver.ItemAdded(itemProperties);
                    else
                        receiver.ItemUpdated(itemProperties);
                }
            }

            using (var session = ActivityFeedDocumentStore.Current.OpenSession())
            {
                foreach (var update in session.Query<Update>())
                {
                    var content = (SpListItemContent)update.Content;
                    Console.WriteLine("update: {0} ({1}) {2} on {3} by {4} in {5}; topics {6}; public {7}; groups {8}",
                        content.Title, content.Url, content.EventType, content.ListTemplate, update.UserName, update.Application,
                        string.Join(", ", update.Topics.Select(t => t.Key)), update.IsPublic,
                        string.Join(", ", update.UserGroups.Select(g => g.Name)));
                }
            }

            // Deactivation removes the feed's receivers, which are the only ones on these lists,
            // so "0 receivers left" should be printed.
            feature.FeatureDeactivating(properties);
            Console.WriteLine("{0} receivers left", lists.Values.Sum(l => l.EventReceivers.Count));
        }

        static SPList NewList(SPListTemplateType template, string roleMember)
        {
            var list = new SPList { ID = Guid.NewGuid(), BaseTemplate = template };
            list.RoleAssignments.Add(new SPRoleAssignment { Member = new SPPrincipal { LoginName = roleMember } });
            return list;
        }
    }
}
