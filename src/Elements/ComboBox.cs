using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements
{
    /// <summary>
    /// One row of a ComboBox drop-down: the text shown and the id of what it stands for.
    /// </summary>
    public class ComboBoxListData
    {
        public int Id { get; set; }
        public string RowText { get; set; }
    }

    /// <summary>
    /// Handlers a ComboBox attaches to its search entry (the sender) and drop-down.
    /// DisabledDropDown keeps the drop-down hidden.
    /// </summary>
    public class ComboBoxActions
    {
        public EventHandler<TextChangedEventArgs> TextChanged { get; set; }
        public EventHandler<FocusEventArgs> SearchGainedFocus { get; set; }
        public EventHandler<FocusEventArgs> SearchLostFocus { get; set; }
        public EventHandler<SelectedItemChangedEventArgs> ItemSelected { get; set; }
        public bool DisabledDropDown { get; set; }
    }

    /// <summary>
    /// Search entry above a drop-down list of rows (items with a RowText). The drop-down opens when
    /// the entry gains focus; filtering, closing and selection are left to the caller's actions.
    /// </summary>
    public class ComboBox<T> : Grid
    {
        ComboBoxActions _Actions;
        List<T> _ListItems;

        public ZenSearchEntry SearchBar { get; set; }
        public ListView DropDown { get; set; }

        /// <summary>
        /// Set when the caller shows results elsewhere, so focus does not open the drop-down.
        /// </summary>
        public bool OverrideDropDownView { get; set; }

        public List<T> ListItems
        {
            get
            {
                return _ListItems;
            }
            set
            {
                _ListItems = value;
                DropDown.ItemsSource = value;
            }
        }

        /// <summary>
        /// clearButton shows the entry's clear button while text is being edited.
        /// </summary>
        public ComboBox(List<T> listItems, ComboBoxActions actions, bool clearButton)
        {
            _Actions = actions;

            SearchBar = new ZenSearchEntry();
            if (clearButton)
            {
                SearchBar.ClearButtonVisibility = ClearButtonVisibility.WhileEditing;
            }

            DropDown = new ListView
            {
                RowHeight = 40,
                IsVisible = false,
                ItemTemplate = new DataTemplate(() =>
                {
                    ZenLabel rowLabel = new ZenLabel { VerticalTextAlignment = TextAlignment.Center, Padding = new Thickness(10, 0) };
                    rowLabel.SetBinding(Label.TextProperty, "RowText");
                    return new ViewCell { View = rowLabel };
                })
            };
            DropDown.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            ListItems = listItems;
            // At most three rows tall, as the callers size it.
            DropDown.HeightRequest = DropDown.RowHeight * Math.Min(listItems.Count, 3);

            // Registered before the caller's handler so the caller can still change the visibility.
            SearchBar.Focused += (sender, e) =>
            {
                if (!_Actions.DisabledDropDown && !OverrideDropDownView)
                {
                    DropDown.IsVisible = true;
                }
            };
            SearchBar.TextChanged += actions.TextChanged;
            SearchBar.Focused += actions.SearchGainedFocus;
            SearchBar.Unfocused += actions.SearchLostFocus;
            DropDown.ItemSelected += actions.ItemSelected;

            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            this.Add(SearchBar, 0, 0);
            this.Add(DropDown, 0, 1);
        }
    }
}
