using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using JsonContexts;
using ZalvaRel.Contracts.Resources;

namespace ZalvaRel.Desktop;

/// <summary>
/// Binds a WPF element property to a language-aware display resource by its
/// immutable integer identifier.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    /// <summary>
    /// Initializes an extension with no resource identifier.
    /// </summary>
    public LocExtension()
    {
    }

    /// <summary>
    /// Initializes an extension for a display resource identifier.
    /// </summary>
    /// <param name="resourceId">The immutable display resource identifier.</param>
    public LocExtension(int resourceId)
    {
        ResourceId = resourceId;
    }

    /// <summary>
    /// Gets or sets the immutable display resource identifier.
    /// </summary>
    [ConstructorArgument("resourceId")]
    public int ResourceId { get; set; }

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path is formatted from ResourceId against Localizer.Service, so each extension
        // instance reads one resource. OneWay because the text is only read from the source and
        // never written back.
        Binding binding = new()
        {
            Source = Localizer.Service,
            Path = new PropertyPath(
                string.Format(
                    CultureInfo.CurrentCulture,
                    ClientInvariantResourceRuntime.Get(1626186761),
                    ResourceId)),
            Mode = BindingMode.OneWay
        };

        // Binding.ProvideValue returns a binding expression rather than a fixed string, so the
        // displayed text follows later source changes.
        return binding.ProvideValue(serviceProvider);
    }
}
