// Stand-in for MenuLib: lobby-menu builders, popup pages with a scroll view, and buttons on the game's menus.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        static readonly List<Action<Transform>> LobbyBuilders = new();

        /// <summary>Each builder runs on the game's lobby page when the game builds it.</summary>
        public static void AddElementToLobbyMenu(Action<Transform> builder) => LobbyBuilders.Add(builder);

        internal static void LobbyBuilt(MenuPageLobby page)
        {
            foreach (var build in LobbyBuilders) build(page.transform);
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide,
            bool shouldCachePage = false, bool pageDimmerVisibility = false, float spacing = 5f)
        {
            var go = new GameObject("Menu Page " + headerText, typeof(RectTransform));
            var page = go.AddComponent<MenuPage>();
            page.menuPageIndex = MenuPageIndex.Popup;
            var popup = go.AddComponent<REPOPopupPage>();
            popup.menuPage = page;
            MenuButton.NewLabel("Header", go.transform, headerText);
            popup.maskRectTransform = (RectTransform)new GameObject("Mask", typeof(RectTransform)).transform;
            popup.maskRectTransform.SetParent(go.transform, false);
            popup.maskRectTransform.sizeDelta = new Vector2(presetSide == REPOPopupPage.PresetSide.Left ? 280f : 300f, 340f);
            var view = new GameObject("Scroll View", typeof(RectTransform));
            view.transform.SetParent(popup.maskRectTransform, false);
            popup.scrollView = view.AddComponent<REPOScrollView>();
            popup.scrollView.spacing = spacing;
            return popup;
        }

        /// <summary>A button on the game's own MenuButton, labelled in the game's font.</summary>
        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var go = new GameObject("Button - " + text, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            var button = go.AddComponent<REPOButton>();
            button.menuButton = go.AddComponent<MenuButton>();
            button.menuButton.onClick = onClick;
            button.labelTMP = MenuButton.NewLabel("Label", go.transform, text);
            button.rectTransform.pivot = Vector2.zero;
            button.rectTransform.sizeDelta = button.labelTMP.GetPreferredValues(text);
            return button;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public sealed class REPOButton : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP = null!;
        public MenuButton menuButton = null!;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class REPOScrollViewElement : MonoBehaviour
    {
        public bool visibility = true;
        public float topPadding, bottomPadding;
    }

    /// <summary>Lays its visible elements out top to bottom each frame; a hidden one takes no room.</summary>
    public sealed class REPOScrollView : MonoBehaviour
    {
        public float spacing;

        /// <summary>
        /// This only stacks elements, with no scrolling or scroll bar as in MenuLib's scroll view.
        /// </summary>
        public void UpdateElements()
        {
            var y = 0f;
            foreach (var element in Enumerable.Range(0, transform.childCount).Select(i => transform.GetChild(i).GetComponent<REPOScrollViewElement>()).Where(e => e))
            {
                if (element.gameObject.activeSelf != element.visibility) element.gameObject.SetActive(element.visibility);
                if (!element.visibility) continue;
                var rect = (RectTransform)element.transform;
                y -= element.topPadding + rect.sizeDelta.y;
                rect.localPosition = new Vector2(0f, y);
                y -= element.bottomPadding + spacing;
            }
        }

        void Update() => UpdateElements();
    }

    public sealed class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        public MenuPage menuPage = null!;
        public RectTransform maskRectTransform = null!;
        public REPOScrollView scrollView = null!;

        /// <summary>The builder's element joins the scroll view, below those before it.</summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            var rect = builder(scrollView.transform);
            if (rect.transform.parent != scrollView.transform) rect.SetParent(scrollView.transform, false);
            var element = rect.GetComponent<REPOScrollViewElement>() ?? rect.gameObject.AddComponent<REPOScrollViewElement>();
            element.topPadding = topPadding;
            element.bottomPadding = bottomPadding;
            scrollView.UpdateElements();
        }

        /// <summary>An element outside the scroll view, on the page itself.</summary>
        public void AddElement(Action<Transform> builder) => builder(transform);

        public void OpenPage(bool openOnTop) => MenuManager.instance.PageOpen(menuPage, openOnTop);

        /// <summary>The page goes, and with it what was opened on top of it.</summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            // closePagesAddedOnTop is ignored here, while in MenuLib it decides whether pages
            // opened on top of this one close with it.
            MenuManager.instance.PageClose(menuPage);
            Destroy(gameObject);
        }
    }
}
