// Stand-in for the app framework's visual-tree and focus helpers: with no view there is no tree, so nothing is found or focused.
using System;
using System.Collections.Generic;
using System.Windows;

namespace IdentityMine.Xbox.Presentation.Helpers
{
    public static class VisualTreeExtensions
    {
        public static T FindChildWithCondition<T>(this DependencyObject root, Func<DependencyObject, bool> condition) where T : DependencyObject
        {
            return null;
        }

        public static T FindFirstChild<T>(this DependencyObject root) where T : DependencyObject
        {
            return null;
        }

        public static List<T> FindChildren<T>(this DependencyObject root, Func<T, bool> condition) where T : DependencyObject
        {
            return new List<T>();
        }

        public static bool IsFocusable(this DependencyObject element)
        {
            return false;
        }

        public static T GetParent<T>(this DependencyObject element) where T : DependencyObject
        {
            return null;
        }

        public static T GetParent<T>(this DependencyObject element, Func<DependencyObject, bool> condition) where T : DependencyObject
        {
            return null;
        }

        public static T GetAncestorWithName<T>(this DependencyObject element, string name) where T : DependencyObject
        {
            return null;
        }

        public static bool FocusFirstButton(this DependencyObject root)
        {
            return false;
        }

        public static bool FocusFirstButtonWithDataContext(this DependencyObject root, object dataContext)
        {
            return false;
        }
    }
}
