// Stand-in for SharePoint's Microsoft.SharePoint namespace, which cannot be had on these machines:
// only the types and members that the activity feed calls, with settable properties so that a
// program or a test can build a site collection by hand.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public enum SPListTemplateType { GenericList, DocumentLibrary, WebPageLibrary }

    public enum SPEventReceiverType { ItemAdded, ItemUpdated }

    // No member is 0, so a definition whose synchronization was never set is not asynchronous.
    public enum SPEventReceiverSynchronization { Asynchronous = 1 }

    /// <summary>
    /// Nothing here is disposable, unlike SharePoint's SPSite, which implements IDisposable.
    /// </summary>
    public class SPSite
    {
        public Guid ID { get; set; }
        public List<SPWeb> AllWebs { get; } = new List<SPWeb>();
        public SPWebApplication WebApplication { get; set; }
    }

    public class SPWeb : IDisposable
    {
        public Guid ID { get; set; }
        public SPSite Site { get; set; }
        public SPListCollection Lists { get; } = new SPListCollection();
        public SPUserCollection AllUsers { get; } = new SPUserCollection();

        // Nothing native is held here, so disposing a web opened from AllWebs frees nothing.
        public void Dispose() { }
    }

    public class SPListCollection : List<SPList> { }

    public class SPList
    {
        public Guid ID { get; set; }
        public SPListTemplateType BaseTemplate { get; set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public List<SPRoleAssignment> RoleAssignments { get; } = new List<SPRoleAssignment>();
    }

    public class SPListItem
    {
        public string DisplayName { get; set; }
        public string Url { get; set; }
    }

    public class SPPrincipal
    {
        public string LoginName { get; set; }
    }

    public class SPUser : SPPrincipal
    {
        public int ID { get; set; }
    }

    public class SPUserCollection : List<SPUser>
    {
        public SPUser GetByID(int id)
        {
            // A missing id gives null in this stub, unlike SharePoint, whose GetByID throws an
            // SPException.
            return Find(user => user.ID == id);
        }
    }

    public class SPRoleAssignment
    {
        public SPPrincipal Member { get; set; }
    }

    public class SPEventReceiverDefinitionCollection : ReadOnlyCollection<SPEventReceiverDefinition>
    {
        public SPEventReceiverDefinitionCollection() : base(new List<SPEventReceiverDefinition>()) { }

        // The new definition joins the collection only when its Update() runs.
        public SPEventReceiverDefinition Add()
        {
            return new SPEventReceiverDefinition(Items);
        }
    }

    public class SPEventReceiverDefinition
    {
        readonly IList<SPEventReceiverDefinition> collection;

        internal SPEventReceiverDefinition(IList<SPEventReceiverDefinition> collection)
        {
            this.collection = collection;
        }

        public string Assembly { get; set; }
        public string Class { get; set; }
        public string Name { get; set; }
        public SPEventReceiverType Type { get; set; }
        public int SequenceNumber { get; set; }
        public SPEventReceiverSynchronization Synchronization { get; set; }

        public void Update()
        {
            if (!collection.Contains(this)) collection.Add(this);
        }

        public void Delete()
        {
            collection.Remove(this);
        }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public class SPItemEventProperties
    {
        public SPList List { get; set; }
        public SPListItem ListItem { get; set; }
        public SPWeb Web { get; set; }
        public int CurrentUserId { get; set; }
        public string UserLoginName { get; set; }
    }

    public abstract class SPItemEventReceiver
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
    }
}
