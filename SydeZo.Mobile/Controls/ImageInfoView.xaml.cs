/*
 * Shows an image, a title and a body view. Each of its three bindable properties pushes its new
 * value into a child named in the XAML (TitleLbl, InfoImage, BodyView) through a property-changed
 * callback. The child updates the same way whether the value comes from the property setter, a
 * binding or a style.
 */
namespace SydeZo.Mobile.Controls;

/// <summary>
/// An information screen: an image, a title, then the body.
/// </summary>
public partial class ImageInfoView : ContentView
{
    /// <summary>
    /// The callback runs only when the value changes. The default of null is never pushed, so the
    /// label keeps its XAML text until Title is set.
    /// </summary>
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ImageInfoView),
        propertyChanged: (view, _, value) => ((ImageInfoView)view).TitleLbl.Text = (string?)value);

    public static readonly BindableProperty InfoImageSourceProperty = BindableProperty.Create(nameof(InfoImageSource), typeof(ImageSource),
        typeof(ImageInfoView), propertyChanged: (view, _, value) => ((ImageInfoView)view).InfoImage.Source = (ImageSource?)value);

    /// <summary>
    /// The body is any View, placed as the content of BodyView. Setting it to null empties that
    /// container.
    /// </summary>
    public static readonly BindableProperty BodyProperty = BindableProperty.Create(nameof(Body), typeof(View), typeof(ImageInfoView),
        propertyChanged: (view, _, value) => ((ImageInfoView)view).BodyView.Content = (View?)value);

    public ImageInfoView()
    {
        // This must run before any property is set, because the callbacks use the named children
        // it creates.
        InitializeComponent();
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public ImageSource? InfoImageSource
    {
        get => (ImageSource?)GetValue(InfoImageSourceProperty);
        set => SetValue(InfoImageSourceProperty, value);
    }

    public View? Body
    {
        get => (View?)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }
}
