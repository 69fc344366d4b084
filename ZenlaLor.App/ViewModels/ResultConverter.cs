/*
 * One-way multi-binding converter that turns a result key into localized text.
 */
using System.Globalization;
using System.Windows.Data;
namespace ZenlaLor.App.ViewModels;
/// <summary>
/// Only the first bound value is read, and a non-string value is treated as the W key. Matched keys
/// map to resource names looked up in Localizer.Current, and unmatched keys come back unchanged.
/// </summary>
public sealed class ResultConverter:IMultiValueConverter{public object Convert(object[]values,Type targetType,object parameter,CultureInfo culture){var key=values.FirstOrDefault()as string??AppData.StringKeys.W();string? resource=key switch{_ when key==AppData.StringKeys.v()=>AppData.StringKeys.v(),_ when key==AppData.StringKeys.ap()=>AppData.StringKeys.au(),_ when key==AppData.StringKeys.aq()=>AppData.StringKeys.aV(),_ when key==AppData.StringKeys.ar()=>AppData.StringKeys.av(),_ when key==AppData.StringKeys.@as()=>AppData.StringKeys.aW(),_ when key==AppData.StringKeys.aQ()=>AppData.StringKeys.aX(),_ when key==AppData.StringKeys.aR()=>AppData.StringKeys.ax(),_ when key==AppData.StringKeys.aS()=>AppData.StringKeys.aY(),_ when key==AppData.StringKeys.at()=>AppData.StringKeys.ay(),_ when key==AppData.StringKeys.aT()=>AppData.StringKeys.aw(),_ when key==AppData.StringKeys.aU()=>AppData.StringKeys.aZ(),_=>null};return resource==null?key:Localizer.Current[resource];}public object[]ConvertBack(object value,Type[]targetTypes,object parameter,CultureInfo culture)=>throw new NotSupportedException();}
