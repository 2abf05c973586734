using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;

namespace Screener.Client.Helpers
{
    /// <summary>
    /// Используется в ресурсных файлах локализации, чтобы объявлять значение локализации.
    /// ComponentResourceKey объявить нельзя.
    /// В DesignMode возвращает DesignValue, в режиме запуска возвращает Value.
    /// Также позволяет сконвертировать строку без явного указания триггера.
    /// </summary>
    /// <example>Пример использования:
    /// <DockPanel xmlns:helpers="clr-namespace:Screener.Client.Helpers"
    ///            xmlns:local="clr-namespace:WPFLocalizeExtension.Extensions;assembly=WPFLocalizeExtension">
    ///    <DockPanel.Resources>
    ///        <ResourceDictionary>
    ///            <helpers:ValueExtension x:Key="MenuItem_Header_Run"
    ///                              Value="{local:LocText Screener.Client:Strings.MenuItem_Header_Run}"
    ///                              DesignValue="Запустить" />
    ///        </ResourceDictionary>
    ///    </DockPanel.Resources>
    /// </DockPanel>
    /// </example>
    public sealed class ValueExtension : MarkupExtension
    {
        [ConstructorArgument("value")]
        public object? Value { get; set; } = DependencyProperty.UnsetValue;

        public object? DesignValue { get; set; } = DependencyProperty.UnsetValue;

        public ValueExtension()
        {
        }

        public ValueExtension(object? value)
        {
            Value = value;
        }

        /// <summary>
        /// Returns this when there is no dependency-property target, so the expression can be
        /// resolved again later.
        /// </summary>
        public override object? ProvideValue(IServiceProvider serviceProvider)
        {
            if (serviceProvider.GetService(typeof(IProvideValueTarget)) is not IProvideValueTarget target
                || target.TargetObject is not DependencyObject
                || target.TargetProperty is not DependencyProperty targetProperty)
                return this;

            // DesignValue is used only in the designer and only when it was set; otherwise Value
            // applies.
            object? value = DesignerProperties.GetIsInDesignMode((DependencyObject)target.TargetObject)
                && (DesignValue != DependencyProperty.UnsetValue)
                ? DesignValue : Value;

            if (value == DependencyProperty.UnsetValue || value is null)
                return value;

            // A nested markup extension such as LocText is resolved with the same service
            // provider, so it binds to the real target.
            if (value is MarkupExtension extension)
                return extension.ProvideValue(serviceProvider);

            // Values that do not fit the property type, typically strings from XAML, go through
            // the type's converter; ConvertFrom throws if the string cannot be converted.
            if (!targetProperty.PropertyType.IsInstanceOfType(value))
            {
                TypeConverter converter = TypeDescriptor.GetConverter(targetProperty.PropertyType);
                value = converter.ConvertFrom(value);
            }

            return value;
        }
    }
}
