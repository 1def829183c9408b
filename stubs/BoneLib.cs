// Stand-in for the menu library (BoneLib, BoneLib.BoneMenu): the local player's rig parts and a
// menu of pages and function items, each player's own; an item runs its action when pressed.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        private static Stubs.Lobby.Member Local => Stubs.Lobby.Local;
        public static Transform Head => Local?.Head;
        public static Hand LeftHand => Local?.LeftHand;
        public static Hand RightHand => Local?.RightHand;
        public static BaseController LeftController => Local?.LeftController;
        public static BaseController RightController => Local?.RightController;
        public static ControllerRig ControllerRig => Local?.ControllerRig;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; } = "";
        public Color ElementColor { get; set; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action action;
        internal FunctionElement(string name, Color color, Action action) { ElementName = name; ElementColor = color; this.action = action; }
        /// <summary>What the menu does when the player presses the item.</summary>
        public void Invoke() => action?.Invoke();
    }

    public sealed class PageLinkElement : Element
    {
        public readonly Page LinkedPage;
        internal PageLinkElement(Page page) { LinkedPage = page; ElementName = page.Name; ElementColor = page.Color; }
    }

    public sealed class Page
    {
        internal sealed class State { public Page root, current; }
        internal static State Own => Stubs.Seat.Current.Get<State>();
        public readonly string Name;
        public readonly Color Color;
        public readonly List<Element> Elements = [];
        private Page(string name, Color color) { Name = name; Color = color; }
        public static Page Root => Own.root;

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            // maxElements is ignored in this stub, so a page never splits. BoneLib uses it as the
            // number of elements shown per page before the items continue on further pages.
            var page = new Page(name, color);
            if (createLink) CreatePageLink(page);
            return page;
        }
        public FunctionElement CreateFunction(string name, Color color, Action action)
        {
            var element = new FunctionElement(name, color, action);
            Elements.Add(element);
            return element;
        }
        public PageLinkElement CreatePageLink(Page page)
        {
            var link = new PageLinkElement(page);
            Elements.Add(link);
            return link;
        }
        public void RemovePageLinks(Page page) => Elements.RemoveAll(e => e is PageLinkElement link && link.LinkedPage == page);
        internal static Page NewRoot() => new("Root", Color.white);
    }

    public static class Menu
    {
        public static Page CurrentPage => Page.Own.current;
        public static void Initialize() { var own = Page.Own; own.root ??= Page.NewRoot(); own.current ??= own.root; }
        public static void OpenPage(Page page) => Page.Own.current = page;
    }
}
