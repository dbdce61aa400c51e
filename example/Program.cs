/*
 * Shows the files and folders under a folder on disk as pages. Main plays the CMS host's part
 * through the stand-in in stubs/.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Research.PageProviders;

namespace Example
{
    // Keys are paths relative to the folder.
    public class FolderPageProvider : MappedPageProvider
    {
        /// <summary>
        /// Absolute form of the folder. Entries turns paths into keys relative to it, and
        /// GetChildren and GetPageType combine keys with it, so both must use the same base.
        /// </summary>
        String _root;

        public FolderPageProvider(String root)
        {
            // A relative argument such as "." is made absolute here, so it does not depend on the
            // working directory at each later call.
            _root = Path.GetFullPath(root);
        }

        protected override List<String> GetRootChildren()
        {
            return Entries(_root);
        }

        protected override List<String> GetChildren(String Key)
        {
            String path = Path.Combine(_root, Key);
            // A file has no children, so it returns null; the tests show that null yields an empty
            // child list.
            return Directory.Exists(path) ? Entries(path) : null;
        }

        protected override PageData GetPage(String Key)
        {
            PageData pd = new PageData();
            // For "docs/a.txt" this gives parent "docs". For a top-level "a.txt" it gives "",
            // which becomes null, and a null parent puts the page under the entry point.
            String parent = Path.GetDirectoryName(Key);
            InitializePageData(pd, Key, Path.GetFileName(Key), parent == "" ? null : parent);
            return pd;
        }

        protected override String GetPageType(String Key)
        {
            return Directory.Exists(Path.Combine(_root, Key)) ? "Folder" : "File";
        }

        List<String> Entries(String path)
        {
            // Sorts by full path so siblings keep a stable order. Each result is relative, for
            // example "docs/a.txt", and becomes a key.
            return Directory.GetFileSystemEntries(path).OrderBy(e => e).Select(e => Path.GetRelativePath(_root, e)).ToList();
        }
    }

    public static class Program
    {
        public static void Main(String[] args)
        {
            // Registers the types before the provider runs; GetPageType returns exactly these
            // names, and each type's FileName is the template in the page URIs.
            PageType.Register("Folder", "/Folder.aspx");
            PageType.Register("File", "/File.aspx");
            FolderPageProvider provider = new FolderPageProvider(args[0]);
            // Entry point 1 is the local page under which the folder's top-level entries appear.
            provider.Initialize("folder", new NameValueCollection { { "entryPoint", "1" } });
            // Walks depth-first from the entry point and prints every entry under the folder.
            Walk(provider, provider.EntryPoint);
        }

        static void Walk(FolderPageProvider provider, PageReference pageLink)
        {
            foreach (PageReference child in provider.ListChildren(pageLink))
            {
                PageData page = provider.LoadPage(child);
                Guid guid;
                PageReference resolved;
                // Resolves the reference to a URI and GUID, then the GUID back to a reference; the
                // printed "->" value should equal the page link.
                Uri uri = provider.ResolvePage(child, out guid);
                provider.ResolvePage(guid, out resolved);
                Console.WriteLine(page.PageName + "  " + page.PageLink + "  parent " + page.ParentLink + "  " + uri + "  " + guid + "  -> " + resolved);
                // Recurses through each entry; a file lists no children, so the recursion stops
                // there.
                Walk(provider, child);
            }
        }
    }
}
