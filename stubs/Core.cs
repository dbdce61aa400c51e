/*
 * Stand-in for the CMS API: page references, pages, page types and the page-provider base class,
 * with just the members that the library calls, plus the public calls through which the host
 * reaches a provider. It is not the CMS.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;

namespace EPiServer.Core
{
    public interface ILanguageSelector
    {
    }

    public class PageReference
    {
        public static readonly PageReference EmptyReference = new PageReference(0);

        public PageReference(int id, int workID = 0, String remoteSite = null)
        {
            ID = id;
            WorkID = workID;
            RemoteSite = remoteSite;
        }

        public int ID { get; private set; }
        public int WorkID { get; private set; }
        // The name of the provider that serves the page; null for a local page.
        public String RemoteSite { get; private set; }

        public bool CompareToIgnoreWorkID(PageReference other)
        {
            return !ReferenceEquals(other, null) && ID == other.ID && RemoteSite == other.RemoteSite;
        }

        public override bool Equals(object obj)
        {
            PageReference other = obj as PageReference;
            return CompareToIgnoreWorkID(other) && WorkID == other.WorkID;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(ID, WorkID, RemoteSite);
        }

        public static bool operator ==(PageReference a, PageReference b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(PageReference a, PageReference b)
        {
            return !(a == b);
        }

        public override String ToString()
        {
            return ID + (WorkID != 0 ? "_" + WorkID : "") + (RemoteSite != null ? "_" + RemoteSite : "");
        }
    }

    public class PageReferenceCollection : List<PageReference>
    {
        public PageReferenceCollection()
        {
        }

        public PageReferenceCollection(PageReference[] references) : base(references)
        {
        }
    }

    public class PageData
    {
        public PageReference PageLink { get; set; } = PageReference.EmptyReference;
        public PageReference ParentLink { get; set; }
        public String PageName { get; set; }
        public String PageTypeName { get; set; }
        public Guid PageGuid { get; set; }
    }

    public abstract class PageProviderBase
    {
        public String Name { get; private set; }
        // The local page under which the provider's pages hang.
        public PageReference EntryPoint { get; private set; }

        // Called by the host with the provider's name and its settings.
        public virtual void Initialize(String name, NameValueCollection config)
        {
            Name = name;
            EntryPoint = new PageReference(int.Parse(config["entryPoint"]));
        }

        // The host's calls into the provider.
        public PageReferenceCollection ListChildren(PageReference pageLink)
        {
            return GetChildrenReferences(pageLink, null);
        }

        public PageData LoadPage(PageReference pageLink)
        {
            return GetLocalPage(pageLink, null);
        }

        public Uri ResolvePage(PageReference pageLink, out Guid guid)
        {
            return ResolveLocalPage(pageLink, out guid);
        }

        public Uri ResolvePage(Guid pageGuid, out PageReference pageLink)
        {
            return ResolveLocalPage(pageGuid, out pageLink);
        }

        protected abstract PageReferenceCollection GetChildrenReferences(PageReference pageLink, String languageID);
        protected abstract PageData GetLocalPage(PageReference pageLink, ILanguageSelector languageSelector);
        protected abstract Uri ResolveLocalPage(PageReference pageLink, out Guid guid);
        protected abstract Uri ResolveLocalPage(Guid pageGuid, out PageReference pageLink);
        public abstract void Move(PageReference pageLink, PageReference destinationLink);
        public abstract PageReference Save(PageData page, SaveAction action);

        protected PageReference ConstructPageReference(int id)
        {
            return new PageReference(id, 0, Name);
        }

        // The page type's template file, with the page's reference as the id.
        protected Uri ConstructPageUri(int pageTypeID, PageReference pageLink)
        {
            return new Uri(PageType.Load(pageTypeID).FileName + "?id=" + pageLink, UriKind.Relative);
        }

        protected void InitializePageData(PageData page, String pageName, String pageTypeName, Guid pageGuid, PageReference pageLink, PageReference parentLink, List<String> languageBranches)
        {
            page.PageName = pageName;
            page.PageTypeName = pageTypeName;
            page.PageGuid = pageGuid;
            page.PageLink = pageLink;
            page.ParentLink = parentLink;
        }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction
    {
        Save,
        Publish
    }
}

namespace EPiServer.DataAbstraction
{
    public class PageType
    {
        static List<PageType> _pageTypes = new List<PageType>();

        public int ID { get; private set; }
        public String Name { get; private set; }
        // The template file that shows pages of this type.
        public String FileName { get; private set; }

        // The host's part: registers a page type, which gets the next ID.
        public static PageType Register(String name, String fileName)
        {
            PageType pageType = new PageType { ID = _pageTypes.Count + 1, Name = name, FileName = fileName };
            _pageTypes.Add(pageType);
            return pageType;
        }

        public static PageType Load(String name)
        {
            return _pageTypes.FirstOrDefault(pt => pt.Name == name);
        }

        public static PageType Load(int id)
        {
            return _pageTypes.FirstOrDefault(pt => pt.ID == id);
        }
    }
}
