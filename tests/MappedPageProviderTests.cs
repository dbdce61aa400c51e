/*
 * Tests the key mapping of MappedPageProvider through a subclass whose keys come from
 * dictionaries. They drive it through the stub host calls ListChildren, LoadPage, ResolvePage,
 * Move and Save, and they check that keys, page references, GUIDs and URIs map to one another
 * consistently. The mapping store is shared by the whole process, so each provider takes a fresh
 * name to keep its records apart. The last test calls MappedPageStore directly and checks how page
 * IDs are numbered across all records.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Data.Dynamic;
using EPiServer.Research.PageProviders;
using Xunit;

// The mapping store is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MappedPageProviderTests
{
    // Plays the library's user: keys come from dictionaries.
    public class DictionaryProvider : MappedPageProvider
    {
        /// <summary>
        /// Key "b" maps to null to stand for no children. Any other key throws KeyNotFoundException
        /// in GetChildren.
        /// </summary>
        Dictionary<String, List<String>> _children = new Dictionary<String, List<String>>
        {
            { "a", new List<String> { "a/1", "a/2" } },
            { "b", null }
        };
        /// <summary>
        /// Top-level keys have a null parent, and the tests expect those pages' ParentLink to be
        /// the entry point.
        /// </summary>
        Dictionary<String, String> _parents = new Dictionary<String, String> { { "a", null }, { "b", null }, { "a/1", "a" }, { "a/2", "a" } };

        public DictionaryProvider()
        {
            // The type registry is static, so without this check every new provider would register
            // another "Item".
            if (PageType.Load("Item") == null)
                PageType.Register("Item", "/Item.aspx");
            // A unique name gives each instance its own mappings in the shared store. Entry point
            // 7 is the local parent of "a" and "b".
            Initialize("provider" + Guid.NewGuid(), new NameValueCollection { { "entryPoint", "7" } });
        }

        protected override List<String> GetRootChildren()
        {
            return new List<String> { "a", "b" };
        }

        protected override List<String> GetChildren(String Key)
        {
            return _children[Key];
        }

        protected override PageData GetPage(String Key)
        {
            PageData pd = new PageData();
            // Arguments are key, page name and parent key, so "a/1" loads as name "Page a/1" with
            // parent "a".
            InitializePageData(pd, Key, "Page " + Key, _parents[Key]);
            return pd;
        }

        protected override String GetPageType(String Key)
        {
            return "Item";
        }
    }

    /// <summary>
    /// Records each edit call as text and changes nothing, so tests can check which keys the base
    /// class passed.
    /// </summary>
    public class EditableProvider : DictionaryProvider
    {
        public List<String> Calls = new List<String>();

        public override void Move(String pageKey, String destinationKey)
        {
            Calls.Add("move " + pageKey + " " + (destinationKey ?? "null"));
        }

        public override String SaveNew(PageData page, String ParentKey, SaveAction action)
        {
            Calls.Add("new " + (ParentKey ?? "null") + " " + action);
            // The returned key "c" becomes the new page's reference, checked as ConvertKey("c").
            return "c";
        }

        public override void Save(PageData page, String Key, SaveAction action)
        {
            Calls.Add("save " + Key + " " + action);
        }
    }

    public class MappedPageProviderTests
    {
        static DynamicDataStore Store
        {
            get { return DynamicDataStoreFactory.Instance.GetStore(typeof(MappedPage)); }
        }

        [Fact]
        public void ListsChildrenOfEntryPointAndOfMappedPages()
        {
            DictionaryProvider provider = new DictionaryProvider();
            // The entry point has WorkID 3 here and still lists the roots.
            PageReferenceCollection roots = provider.ListChildren(new PageReference(7, 3));

            Assert.Equal(new[] { provider.ConvertKey("a"), provider.ConvertKey("b") }, roots);
            Assert.Equal(new[] { provider.ConvertKey("a/1"), provider.ConvertKey("a/2") }, provider.ListChildren(roots[0]));
            // Null children from GetChildren give an empty collection.
            Assert.Empty(provider.ListChildren(roots[1]));
        }

        [Fact]
        public void LoadsPageWithMappedLinkGuidAndParent()
        {
            DictionaryProvider provider = new DictionaryProvider();
            PageReference a = provider.ConvertKey("a");
            PageData child = provider.LoadPage(provider.ConvertKey("a/1"));
            PageData root = provider.LoadPage(a);

            Assert.Equal("Page a/1", child.PageName);
            Assert.Equal("Item", child.PageTypeName);
            Assert.Equal(provider.ConvertKey("a/1"), child.PageLink);
            Assert.Equal(MappedPageStore.Instance.LoadMapping(provider.Name, "a/1").PageGuid, child.PageGuid);
            Assert.Equal(a, child.ParentLink);
            Assert.Equal(provider.EntryPoint, root.ParentLink);
        }

        [Fact]
        public void ResolvesReferenceToUriAndGuid()
        {
            DictionaryProvider provider = new DictionaryProvider();
            PageReference a = provider.ConvertKey("a");
            Guid guid;

            Assert.Equal("/Item.aspx?id=" + a, provider.ResolvePage(a, out guid).ToString());
            Assert.Equal(MappedPageStore.Instance.LoadMapping(provider.Name, "a").PageGuid, guid);
            // Same ID but another RemoteSite does not resolve: the URI is null and the GUID is
            // Guid.Empty.
            Assert.Null(provider.ResolvePage(new PageReference(a.ID, 0, "other"), out guid));
            Assert.Equal(Guid.Empty, guid);
        }

        [Fact]
        public void ResolvesGuidToReferenceAndUri()
        {
            DictionaryProvider provider = new DictionaryProvider();
            PageReference a = provider.ConvertKey("a");
            PageReference link;

            Uri uri = provider.ResolvePage(MappedPageStore.Instance.LoadMapping(provider.Name, "a").PageGuid, out link);
            Assert.Equal(a, link);
            Assert.Equal("/Item.aspx?id=" + a, uri.ToString());
            Assert.Null(provider.ResolvePage(Guid.NewGuid(), out link));
            // An unknown GUID gives EmptyReference rather than null.
            Assert.Equal(PageReference.EmptyReference, link);
        }

        [Fact]
        public void ConvertsKeysAndReferencesBothWays()
        {
            DictionaryProvider provider = new DictionaryProvider();

            Assert.Equal("a/2", provider.ConvertPageReference(provider.ConvertKey("a/2")));
            // The null key stands for the entry point, and the entry point with any WorkID
            // converts back to a null key.
            Assert.Equal(provider.EntryPoint, provider.ConvertKey(null));
            Assert.Null(provider.ConvertPageReference(new PageReference(7, 2)));
        }

        [Fact]
        public void MovesByKeysAndThrowsWithoutOverride()
        {
            EditableProvider provider = new EditableProvider();
            // Moving to the entry point passes a null destination key, as the expected "move a/1
            // null" shows.
            provider.Move(provider.ConvertKey("a/1"), provider.EntryPoint);
            provider.Move(provider.ConvertKey("b"), provider.ConvertKey("a"));

            Assert.Equal(new[] { "move a/1 null", "move b a" }, provider.Calls);
            DictionaryProvider readOnly = new DictionaryProvider();
            // The base Move throws unless a subclass overrides it.
            Assert.Throws<NotImplementedException>(() => readOnly.Move(readOnly.ConvertKey("a"), readOnly.EntryPoint));
        }

        [Fact]
        public void SavesNewPageUnderParentKeyAndSavedPageByItsKey()
        {
            EditableProvider provider = new EditableProvider();
            // fresh keeps PageData's default EmptyReference link. The expected calls show it goes
            // to SaveNew with parent key "a", while the loaded page goes to Save with its own key.
            PageData fresh = new PageData { ParentLink = provider.ConvertKey("a") };
            PageData saved = provider.LoadPage(provider.ConvertKey("a/1"));

            Assert.Equal(provider.ConvertKey("c"), provider.Save(fresh, SaveAction.Publish));
            Assert.Equal(saved.PageLink, provider.Save(saved, SaveAction.Save));
            Assert.Equal(new[] { "new a Publish", "save a/1 Save" }, provider.Calls);
        }

        [Fact]
        public void KeyLookupAloneMakesRecordsNumberedAcrossStore()
        {
            MappedPageStore store = MappedPageStore.Instance;
            String first = "store" + Guid.NewGuid(), second = "store" + Guid.NewGuid();
            // The store is shared with the other tests, so expected IDs are offsets from the
            // current record count.
            int count = Store.Items<MappedPage>().Count();

            MappedPage made = store.LoadMapping(first, "k");
            // With 5 existing records this key gets ID 6. The other name's key then gets 7, so
            // numbering is per store, not per provider.
            Assert.Equal(count + 1, made.PageID);
            Assert.NotEqual(Guid.Empty, made.PageGuid);
            Assert.Same(made, store.LoadMapping(first, "k"));
            Assert.Equal(count + 2, store.LoadMapping(second, "k").PageID);
            // ID count+2 belongs to the other name, so a lookup by this name finds nothing.
            Assert.Null(store.LoadMapping(first, count + 2));
            Assert.Null(store.LoadMapping(first, Guid.NewGuid()));
            // Only the two key lookups added records; lookups by ID or GUID create none.
            Assert.Equal(count + 2, Store.Items<MappedPage>().Count());

            // Keys added at once on several threads still get one page ID each.
            int[] ids = Enumerable.Range(0, 200).AsParallel().Select(i => store.LoadMapping(first, "k" + i).PageID).ToArray();
            // 200 distinct IDs means no two concurrent lookups got the same ID.
            Assert.Equal(200, ids.Distinct().Count());
        }
    }
}
