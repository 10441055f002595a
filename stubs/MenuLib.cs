// Stand-in for the MenuLib plug-in: records buttons under their parent and which page is open; nothing is drawn.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        public static readonly List<BuilderDelegate> EscapeMenuBuilders = new();
        public static readonly List<REPOButton> Buttons = new();

        public static void AddElementToEscapeMenu(BuilderDelegate builderDelegate) => EscapeMenuBuilders.Add(builderDelegate);

        /// <summary>
        /// Here localPosition is ignored and the button is only recorded in Buttons, while MenuLib
        /// builds a button object and places it at localPosition.
        /// </summary>
        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var button = new REPOButton { text = text, onClick = onClick, parent = parent };
            Buttons.Add(button);
            return button;
        }

        /// <summary>
        /// The page here is only a header and a transform; presetSide, dimmer and spacing have no
        /// effect.
        /// </summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide,
            bool pageDimmerVisibility = false, float spacing = 0) => new() { headerText = headerText };
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOElement
    {
        public RectTransform rectTransform = new();
        public Transform parent;
    }

    public class REPOButton : REPOElement
    {
        public string text;
        public Action onClick;
    }

    public class REPOPopupPage
    {
        public enum PresetSide { Left, Right }

        public delegate RectTransform ScrollViewBuilderDelegate(Transform scrollView);

        public static REPOPopupPage OpenedPage;
        public string headerText;
        public readonly Transform transform = new();

        public void OpenPage(bool openOnTop) => OpenedPage = this;

        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (OpenedPage == this)
                OpenedPage = null;
        }

        public void AddElement(MenuAPI.BuilderDelegate builderDelegate) => builderDelegate(transform);

        public void AddElementToScrollView(ScrollViewBuilderDelegate scrollViewBuilderDelegate, float topPadding = 0,
            float bottomPadding = 0) => scrollViewBuilderDelegate(transform);
    }
}
