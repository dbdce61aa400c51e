/*
 * Exposes pages from an outside source through the CMS page-provider hooks by translating between
 * outside string keys and CMS page references. Subclasses supply the children, page data and page
 * type names for each key. The base class looks up or creates a MappedPage record for each key
 * through the shared MappedPageStore singleton, which gives the key a numeric page ID and a GUID,
 * and it builds references and URIs from those. A lookup by key always yields a record, creating
 * one when absent, while lookups by ID or GUID return null when nothing matches. Moves and saves
 * convert references back to keys and pass them to overridable key-based methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.DataAbstraction;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace EPiServer.Research.PageProviders
{
    public abstract class MappedPageProvider : PageProviderBase
    {
        /// <summary>
        /// Returns the keys of the pages shown directly under the entry point.
        /// </summary>
        protected abstract List<String> GetRootChildren();
        protected abstract List<String> GetChildren(String Key);
        protected abstract PageData GetPage(String Key);
        protected abstract String GetPageType(String Key);

        /**
         * Any local page is child of the entrypoint, entry point is parent of the root node.
         * Pageguid is random for the pages id.
         */
        protected override PageReferenceCollection GetChildrenReferences(PageReference pageLink, string languageID)
        {
            // The comparison ignores the work ID, so any version of the entry point reference
            // takes this branch.
            if (pageLink.CompareToIgnoreWorkID(EntryPoint))  //if entry point
            {
                List<string> rootKeys = GetRootChildren();
                // A key lookup creates a missing mapping, so a root key gets its page ID and GUID
                // the first time it is listed here.
                return new PageReferenceCollection(rootKeys.Select(s => ConstructPageReference(MappedPageStore.Instance.LoadMapping(this.Name, s).PageID)).ToArray());
            }

            // The page ID is mapped back to its outside key, and the subclass returns the child
            // keys for that key.
            MappedPage map = MappedPageStore.Instance.LoadMapping(this.Name, pageLink.ID);
            // An ID with no mapping, such as a stale link, has no children.
            if (map == null)
                return new PageReferenceCollection();
            List<string> childKeys = GetChildren(map.PageKey);

            // A null list from the subclass is treated as having no children.
            if (childKeys == null)
                return new PageReferenceCollection();
            return new PageReferenceCollection(childKeys.Select(s => ConstructPageReference(MappedPageStore.Instance.LoadMapping(this.Name, s).PageID)).ToArray());
        }
        protected override PageData GetLocalPage(PageReference pageLink, ILanguageSelector languageSelector)
        {
             // The language selector is not used; the subclass builds the page from the mapped key
             // alone.
             return GetPage(MappedPageStore.Instance.LoadMapping(this.Name, pageLink.ID).PageKey);
        }
        
        /// <summary>
        /// Sets the page's GUID and reference from the mapping for Key. A null Parent places the
        /// page directly under the entry point; otherwise the parent key is mapped, and its mapping
        /// is created if absent.
        /// </summary>
        protected void InitializePageData(PageData pd, String Key, String PageName, String PageTypeName, String Parent)
        {
            MappedPage mp = MappedPageStore.Instance.LoadMapping(this.Name, Key);
            PageReference parentReference = (Parent == null ? EntryPoint : ConstructPageReference(MappedPageStore.Instance.LoadMapping(this.Name, Parent).PageID));
            InitializePageData(pd, PageName, PageTypeName, mp.PageGuid, ConstructPageReference(mp.PageID), parentReference, new List<String>());
        }

        /// <summary>
        /// Same as the overload above, with the page type name taken from GetPageType for the key.
        /// </summary>
        protected void InitializePageData(PageData pd, String Key, String PageName, String Parent)
        {
            InitializePageData(pd, Key, PageName, GetPageType(Key), Parent);
        }
        
        protected override Uri ResolveLocalPage(PageReference pageLink, out Guid guid)
        {
            // A reference whose remote site is not this provider's name is not resolved; the
            // caller gets an empty GUID and a null URI.
            if (pageLink.RemoteSite != this.Name)
            {
                guid = Guid.Empty;
                return null;
            }
            MappedPage map = MappedPageStore.Instance.LoadMapping(this.Name, pageLink.ID);
            // As for a GUID, an ID with no mapping gives an empty GUID and a null URI.
            if (map == null)
            {
                guid = Guid.Empty;
                return null;
            }
            guid = map.PageGuid;
            // The URI uses the ID of the page type loaded by the name that GetPageType returns for
            // the mapped key.
            return ConstructPageUri(PageType.Load(GetPageType(map.PageKey)).ID, pageLink);
        }

        protected override Uri ResolveLocalPage(Guid pageGuid, out PageReference pageLink)
        {
            // A GUID lookup never creates a mapping, so an unknown GUID yields an empty reference
            // and a null URI.
            if (MappedPageStore.Instance.LoadMapping(this.Name, pageGuid) == null)
            {
                pageLink = PageReference.EmptyReference;
                return null;
            }
            MappedPage map = MappedPageStore.Instance.LoadMapping(this.Name, pageGuid);
            pageLink = ConstructPageReference(map.PageID);
            return ConstructPageUri(PageType.Load(GetPageType(map.PageKey)).ID, pageLink);
           
        }

        /// <summary>
        /// The entry point maps to a null key, and ConvertKey maps a null key back to the entry
        /// point, so the two convert in both directions.
        /// </summary>
        public String ConvertPageReference(PageReference pr)
        {
            if (pr.CompareToIgnoreWorkID(EntryPoint))
                return null;
            return GetMapping(pr.ID).PageKey;
        }

        public PageReference ConvertKey(String Key)
        {
            if (Key == null)
                return EntryPoint;
            return ConstructPageReference(GetMapping(Key).PageID);
        }


        /// <summary>
        /// Throws unless a subclass overrides it to support moving pages by key.
        /// </summary>
        public virtual void Move(String pageKey, String destinationKey)
        {
            throw new NotImplementedException();
        }

        public override void Move(PageReference pageLink, PageReference destinationLink)
        {
            // A move under the entry point passes a null destination key.
            Move(ConvertPageReference(pageLink), ConvertPageReference(destinationLink));
        }

        public virtual String SaveNew(PageData page, String ParentKey, SaveAction action)
        {
            throw new NotImplementedException();
        }

        /**
         * Add action (Save, Publish) if pagereference = empty reference
         * Saving if page isn't empty reference
         */
        public virtual void Save(PageData page, String Key, SaveAction action)
        {
            throw new NotImplementedException();
        }

        public override PageReference Save(PageData page, SaveAction action)
        {
            // A new page gets the key returned by SaveNew, and ConvertKey turns that key into the
            // returned reference, creating its mapping. A parent that is the entry point is passed
            // as a null ParentKey.
            if (page.PageLink == PageReference.EmptyReference)
                return ConvertKey(SaveNew(page, ConvertPageReference(page.ParentLink), action));
            Save(page, ConvertPageReference(page.PageLink), action);
            return page.PageLink;
        }

        /**
         * Uses the mapping table to receive the id of the pagereference
         */
        protected virtual MappedPage GetMapping(Guid g)
        {
            return MappedPageStore.Instance.LoadMapping(this.Name, g);
        }

        /// <summary>
        /// Only this overload creates a missing mapping; the GUID and int overloads return null
        /// instead.
        /// </summary>
        protected virtual MappedPage GetMapping(String Key)
        {
            return MappedPageStore.Instance.LoadMapping(this.Name, Key);
        }

        protected virtual MappedPage GetMapping(int id)
        {
            return MappedPageStore.Instance.LoadMapping(this.Name, id);
        }
    }

    /**
     * This class is used as the mapping between pages and the database.
     * The MappedPage is used to set working pageguid and pageID when saving a page.
     */
    [EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
    public class MappedPage : IDynamicData
    {

        /// <summary>
        /// ProviderID holds the provider's name, so several providers can share one store and keep
        /// separate mappings.
        /// </summary>
        [EPiServerDataIndex]
        public String ProviderID { get; set; }
        [EPiServerDataIndex]
        public String PageKey { get; set; }
        [EPiServerDataIndex]
        public int PageID { get; set; }
        [EPiServerDataIndex]
        public Guid PageGuid { get; set; }

        /// <summary>
        /// Identity of the record in the dynamic data store, as required by IDynamicData.
        /// </summary>
        public Identity Id { get; set; }



    }

    public class MappedPageStore
    {
        protected static MappedPageStore _instance;

        /// <summary>
        /// Created on first access and shared by every provider afterwards.
        /// </summary>
        public static MappedPageStore Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new MappedPageStore();
                return _instance;
            }
        }

        

        protected DynamicDataStore _store;
        // Shared by every instance, as they all use the one store.
        static readonly Object _keyLock = new Object();
        public MappedPageStore()
        {

            // Reuses the existing store for MappedPage if there is one, otherwise creates it.
            _store = (DynamicDataStoreFactory.Instance.GetStore(typeof(MappedPage)) ?? DynamicDataStoreFactory.Instance.CreateStore(typeof(MappedPage)));
            



        }

        public MappedPage AddKey(String Provider, String Key)
        {
            MappedPage mp = new MappedPage();
            mp.PageKey = Key;
            mp.ProviderID = Provider;
            // Each new key gets a new random GUID.
            mp.PageGuid = Guid.NewGuid();
            // The new ID is one more than the number of records in the whole store, across all
            // providers; with 3 records stored, the next key gets 4.
            // The lock keeps two keys added at once from reading the same count.
            lock (_keyLock)
            {
                mp.PageID = _store.Items<MappedPage>().Count() + 1;
                _store.Save(mp);
            }
            return mp;
        }

        public MappedPage LoadMapping(String Provider, Guid g)
        {
            // FirstOrDefault gives null when no record matches the provider and GUID.
            return _store.Items<MappedPage>().Where(mp => mp.ProviderID == Provider && mp.PageGuid == g).FirstOrDefault();
        }

        public MappedPage LoadMapping(String Provider, int Id)
        {
            return _store.Items<MappedPage>().Where(mp => mp.ProviderID == Provider && mp.PageID == Id).FirstOrDefault();
        }

        public MappedPage LoadMapping(String Provider, String Key)
        {
            // Matches on both provider and key, so the same key under two providers gets two
            // separate records.
            // The lock makes the lookup and the add one step, so a key is added once.
            lock (_keyLock)
            {
                MappedPage mp = _store.Items<MappedPage>().Where(mpo => mpo.ProviderID == Provider && mpo.PageKey == Key).FirstOrDefault();
                //Add key to database!
                if (mp == null)
                    mp = AddKey(Provider, Key);
                return mp;
            }
        }
    }

}
