using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Linq.Expressions;
using Microsoft.Maui.Controls;
using Core.Elements;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;
using System.Timers;
using SQLite;
using System.Dynamic;
using Microsoft.Maui.Storage;
using System.Security.Cryptography.X509Certificates;
using IdentityModel.OidcClient;
using System.Net.WebSockets;
using System.Text.Json;
#if ANDROID
using Android.Webkit;
using Android.OS;
using Android.Print;
using Android.Content;
#endif
namespace Core
{
     class ItemCard : Grid {

        public bool childLocationOverride = false;
        public int left = 0;
        public int right = 0;
        public int top = 0;
        public int bottom = 0;
        public bool receiveOverride = false;
        public ItemCard() {
            this.SetAppThemeColor(Grid.BackgroundColorProperty,ZenColor.GridCellBackground,ZenColor.GridCellBackgroundDark);
            this.HorizontalOptions = LayoutOptions.Fill;
            this.Padding = new Thickness(0,5,0,0);
            this.HeightRequest = 120;
            this.ColumnSpacing = 0;
            this.RowSpacing = -1;
        }
        public void Setup(string mode) {
            if (mode == "Landscape") {
                this.ColumnDefinitions = new ColumnDefinitionCollection{
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                };
                this.RowDefinitions = new RowDefinitionCollection{
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(.25, GridUnitType.Star) },
                };
            }
            else{
                this.ColumnDefinitions = new ColumnDefinitionCollection{
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                };
                this.RowDefinitions = new RowDefinitionCollection{
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(1, GridUnitType.Star) },
                    new RowDefinition() { Height= new GridLength(.25, GridUnitType.Star) },
                };
            }
            AddChildren(mode);
        }
        public void AddChildren(string mode,Image target = null,DataListCellLabel locationLabel = null,DataListCellLabel qtyLabel = null,DataListCellLabel skuLabel = null,DataListCellLabel descriptionLabel = null,StackLayout imageView = null,DataListCellLabel expirationLabel = null,DataListCellLabel lotLabel = null,DataListCellLabel serialLabel = null) {
            this.Children.Clear();
            if (mode == "Landscape") {
                if (target != null) {
                    target.Scale = .6;
                    this.AddWithSpan(target, 0, 0, 1, 1);
                }
                if (locationLabel != null) {
                    locationLabel.Margin = new Thickness(50,0,0,0);
                    locationLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                    this.AddWithSpan(locationLabel, 0, 0, 7, 1);
                }
                if (qtyLabel != null) {
                    qtyLabel.FontSize = 20;
                    if (childLocationOverride) {
                        this.AddWithSpan(qtyLabel, left, right, 1, 1);
                    }
                    else{
                        this.AddWithSpan(qtyLabel, 9, 0, 2, 1);
                    }
                    
                }
                if (imageView != null) {
                    imageView.Padding = new Thickness(-75,5,0,0);
                    this.AddWithSpan(imageView, 0, 1, 3, 6); 
                }
                if (skuLabel != null) {
                    skuLabel.FontSize = 20;
                    skuLabel.Margin = new Thickness(-68,0,0,0);
                    this.AddWithSpan(skuLabel, 3, 1, 8, 2);
                }
                if (descriptionLabel != null) {
                    descriptionLabel.Margin = new Thickness(-68,0,0,3);
                    this.AddWithSpan(descriptionLabel, 3, 2, 8, 3);
                }
                if (expirationLabel != null) {
                    expirationLabel.Margin = new Thickness(25,0,0,0);
                    expirationLabel.FontSize = 14;
                    this.AddWithSpan(expirationLabel, 0, 3, 1, 1);
                    if (expirationLabel.Text == null || expirationLabel.Text.Split(" ").Length < 2) {
                        if (!receiveOverride) {
                            this.Children.Remove(expirationLabel);
                        }
                    }
                    if (lotLabel != null) {
                        if (this.Children.IndexOf(expirationLabel) == -1) {
                            lotLabel.Margin = new Thickness(25,0,0,0);
                            this.AddWithSpan(lotLabel, 0, 11, 1, 1);
                        }
                        else{
                            this.AddWithSpan(lotLabel, 3, 11, 1, 1);
                        }
                        if (lotLabel.Text == null || lotLabel.Text.Split(" ").Length < 3) {
                            if (!receiveOverride) {
                                this.Children.Remove(lotLabel);
                            }
                        }
                    }
                    if (serialLabel != null) {
                        if (this.Children.IndexOf(expirationLabel) == -1) {
                            serialLabel.Margin = new Thickness(25,0,0,0);   
                            this.AddWithSpan(serialLabel, 0, 11, 1, 1);
                        }
                        else{
                            this.AddWithSpan(serialLabel, 3, 11, 1, 1);
                        }
                        if (serialLabel.Text == null || serialLabel.Text.Split(" ").Length < 2) {
                            this.Children.Remove(serialLabel);
                        }
                    }
                }
                if (expirationLabel == null) {
                    if (lotLabel != null) {
                        lotLabel.Margin = new Thickness(25,0,0,0);
                        this.AddWithSpan(lotLabel, 0, 8, 1, 1);
                        if (lotLabel.Text == null || lotLabel.Text.Split(" ").Length < 3) {
                            this.Children.Remove(lotLabel);
                        }
                    }
                    if (serialLabel != null) {
                        serialLabel.Margin = new Thickness(25,0,0,0);
                        this.AddWithSpan(serialLabel, 0, 8, 1, 1);
                        if (serialLabel.Text == null || serialLabel.Text.Split(" ").Length < 2) {
                            this.Children.Remove(serialLabel);
                        }
                    }
                }
            }
            else {
                if (target != null) {
                    target.Scale = .55;
                    this.AddWithSpan(target, 0, 1, 1, 1);
                }
                if (locationLabel != null) {
                    locationLabel.Margin = new Thickness(40,0,0,0);
                    locationLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                    this.AddWithSpan(locationLabel, 0, 5, 1, 1);
                }
                if (qtyLabel != null) {
                    qtyLabel.FontSize = 15;
                    if (childLocationOverride) {
                        this.AddWithSpan(qtyLabel, left, right, 1, 1);
                    }
                    else{
                        this.AddWithSpan(qtyLabel, 6, 8, 1, 1);
                    }
                    
                }
                if (imageView != null) {
                    imageView.Padding = new Thickness(-35,5,0,0);
                    this.AddWithSpan(imageView, 0, 3, 1, 1); 
                }
                if (skuLabel != null) {
                    skuLabel.FontSize = 15;
                    skuLabel.Margin = new Thickness(-30,0,-2,0);
                    this.AddWithSpan(skuLabel, 3, 8, 1, 1);
                }
                if (descriptionLabel != null) {
                    descriptionLabel.Margin = new Thickness(-28,0,0,0);
                    this.AddWithSpan(descriptionLabel, 3, 7, 1, 1);
                }
                if (expirationLabel != null) {
                    expirationLabel.Margin = new Thickness(15,0,0,0);
                    expirationLabel.MaxLines = 1;
                    expirationLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                    this.AddWithSpan(expirationLabel, 0, 4, 1, 1);
                    if (expirationLabel.Text == null || expirationLabel.Text.Split(" ").Length < 2) {
                        if (!receiveOverride) {
                            this.Children.Remove(expirationLabel);
                        }
                    }
                    if (lotLabel != null) {
                        if (this.Children.IndexOf(expirationLabel) == -1) {
                            lotLabel.Margin = new Thickness(15,0,0,0);
                            this.AddWithSpan(lotLabel, 0, 8, 1, 1);
                        }
                        else{
                            lotLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                            lotLabel.MaxLines = 1; 
                            this.AddWithSpan(lotLabel, 5, 9, 1, 1);
                        }
                        if (lotLabel.Text == null || lotLabel.Text.Split(" ").Length < 3) {
                            if (!receiveOverride) {
                                this.Children.Remove(lotLabel);
                            }
                        }
                    }
                    if (serialLabel != null) {
                        if (this.Children.IndexOf(expirationLabel) == -1) {
                            serialLabel.Margin = new Thickness(15,0,0,0);
                            this.AddWithSpan(serialLabel, 0, 8, 1, 1);
                        }
                        else{
                            serialLabel.LineBreakMode = LineBreakMode.MiddleTruncation;
                            serialLabel.MaxLines = 1; 
                            this.AddWithSpan(serialLabel,5, 9, 5, 6);
                        }
                        if (serialLabel.Text == null || serialLabel.Text.Split(" ").Length < 2) {
                            this.Children.Remove(serialLabel);
                        }
                    }
                }
                if (expirationLabel == null) {
                    if (lotLabel != null) {
                        lotLabel.Margin = new Thickness(15,0,0,0);
                        this.AddWithSpan(lotLabel, 0, 8, 1, 1);
                        if (lotLabel.Text == null || lotLabel.Text.Split(" ").Length < 3) {
                            this.Children.Remove(lotLabel);
                        }
                    }
                    if (serialLabel != null) {
                        serialLabel.Margin = new Thickness(15,0,0,0);
                        this.AddWithSpan(serialLabel, 0, 8, 1, 1);
                        if (serialLabel.Text == null || serialLabel.Text.Split(" ").Length < 2) {
                            this.Children.Remove(serialLabel);
                        }
                    }
                }
            }
            var seperator = new BoxView{
                HeightRequest = .05
            };
            seperator.SetAppThemeColor(BoxView.BackgroundColorProperty,ZenColor.ListSeperatorDark,ZenColor.ListSeperator);
            if (mode != "Landscape")
                this.AddWithSpan(seperator, 0, 9, 6, 7);
            else
                this.AddWithSpan(seperator, 0, 12, 6, 7);

        }

        
    }
     
     
    public class MenuItemCell : ViewCell
    {
        public MenuItemCell()
        {
            var label = new Label
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ZenColor.MenuText
            };
            label.SetBinding(Label.TextProperty, nameof(NavigationMenuItem.Name));
            var icon = new Image();
            icon.SetBinding(Image.SourceProperty, nameof(NavigationMenuItem.Icon));
            var layout = new StackLayout
            {
                Padding = new Thickness(20, 5,0,5),
                Spacing = 5,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children =
                {
                    icon,
                    label,
                }
            };

            View = layout;
        }

        protected override void OnBindingContextChanged()
        {
            View.BindingContext = BindingContext;
            base.OnBindingContextChanged();
        }
        
        
    }

    public class NavigationMenuItem
    {
        public NavigationMenuItem(string name, Type pageType, string image, Color borderColor = null)
        {
            Name = name;
            PageType = pageType;
            Icon = image;
            BorderColor = borderColor;
        }
        public string Name { get; private set; }
        public Type PageType { get; private set; }
        public string Icon {get;private set;}
        public Color BorderColor {get;private set;}
        public Microsoft.Maui.Controls.Shapes.RoundRectangle BorderShape{
            get{
                return BorderColor != ZenColor.SaveButtonBackground  ? new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(100, 100,100,100)}:new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(100, 100,100,100)};
            }
        }
        public override string ToString() => Name;
        

    }
    public class PortraitPage : ContentPage{
        public PortraitPage()
        {
            MessagingCenter.Send<PortraitPage>(this, "LockPortraitMode");
            BackgroundColor = Colors.Green;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Send<PortraitPage>(this, "LockPortraitMode");
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send<PortraitPage>(this, "UnlockRotation");
        }

    }
    public class LandscapePage : ContentPage{
        public LandscapePage()
        {
            MessagingCenter.Send<LandscapePage>(this, "LockLandscapeMode");
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            MessagingCenter.Send<LandscapePage>(this, "LockLandscapeMode");
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Send<LandscapePage>(this, "UnlockRotation");
        }

    }

    
}
