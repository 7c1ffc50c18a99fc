/*
 * Chooses the style of an MSI table cell from its validation and modification state and attaches a
 * tooltip that explains that state. Convert builds the tooltip first with SetMultipleToolTips. It
 * then checks error, warning and modified states in turn, and a state replaces the style only when
 * its priority number is lower than the current one. Tooltip parts are wrapped at about 80
 * characters by FormatToolTip and BreakToolTip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Validation;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;
using Tordadex.MsiEditor.Wpf.Configuration;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Controls;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class CellStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var defaultStyle = (Style)Application.Current.Resources["CellStyle"];
            if (!GeneralConfig.EnableHighlighting)
                return defaultStyle;
            var cellView = value as MsiCellView;
            // Cells that aren't an MsiCellView, or whose row reports an IndexOf of -1, keep the
            // default style and get no tooltip.
            if (cellView == null || cellView.RowView.IndexOf == -1)
                return defaultStyle;
            var tooltip = SetMultipleToolTips(cellView, parameter);
            // Lower numbers win. The start value 4 sits above the built-in defaults of 1 for
            // errors, 2 for warnings and 3 for modified cells.
            var currentPriority = 4;
            // Example without custom styles: an invalid, modified cell takes the error style and
            // priority 1. The modified check later fails because 1 is not greater than 3.
            if (cellView.CellState(StateFlags.Invalid) || cellView.CellState(StateFlags.IceInvalid))
            {
                var error = GeneralConfig.CustomStyles.FirstOrDefault(x => x.Name == CustomStyleName.CellErrorStyle);
                if (error != null)
                {
                    if (currentPriority > error.Priority)
                    {
                        SetStyle("CellErrorStyle", tooltip, out defaultStyle);
                        currentPriority = error.Priority;
                    }
                }
                else
                {
                    if (currentPriority > 1)
                    {
                        SetStyle("CellErrorStyle", tooltip, out defaultStyle);
                        currentPriority = 1;
                    }
                }
            }
            // A warning can override an error only when a custom warning priority is lower than
            // the one the error step set, for example a custom warning of 0 against the default
            // error of 1.
            if (cellView.CellState(StateFlags.IceWarning) || cellView.CellState(StateFlags.SoftInvalid))
            {
                var warning = GeneralConfig.CustomStyles.FirstOrDefault(x => x.Name == CustomStyleName.CellWarningStyle);
                if (warning != null)
                {
                    if (currentPriority > warning.Priority)
                    {
                        SetStyle("CellWarningStyle", tooltip, out defaultStyle);
                        currentPriority = warning.Priority;
                    }
                }
                else
                {
                    if (currentPriority > 2)
                    {
                        SetStyle("CellWarningStyle", tooltip, out defaultStyle);
                        currentPriority = 2;
                    }
                }
            }
            if (cellView.CellState(StateFlags.Modified))
            {
                var modified = GeneralConfig.CustomStyles.FirstOrDefault(x => x.Name == CustomStyleName.CellModifiedStyle);
                if (modified != null)
                {
                    // This branch leaves currentPriority unchanged; it is the last check, so
                    // nothing later reads it.
                    if (currentPriority > modified.Priority)
                    {
                        SetStyle("CellModifiedStyle", tooltip, out defaultStyle);
                    }
                }
                else
                {
                    if (currentPriority > 3)
                    {
                        SetStyle("CellModifiedStyle", tooltip, out defaultStyle);
                        currentPriority = 3;
                    }
                }
            }

            // Longer tooltips stay visible longer: over 200 characters for 30 seconds, over 100
            // for 20, over 50 for 10, and shorter ones keep the default. The setter is added to
            // whichever style was chosen.
            if (tooltip.Length > 200)
                defaultStyle.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 30000));
            else if (tooltip.Length > 100)
                defaultStyle.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 20000));
            else if (tooltip.Length > 50)
                defaultStyle.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 10000));
            return defaultStyle;
        }

        /// <summary>
        /// Copies the resource style for key and adds the tooltip setter to the copy.
        /// </summary>
        public void SetStyle(string key, string tooltip, out Style cellStyle)
        {
            cellStyle = Helper.CopyWpfStyle((Style)Application.Current.Resources[key]);
            cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tooltip));
        }

        /// <summary>
        /// Joins up to four parts, each followed by a blank line: the data-validation error (only
        /// when a parameter is bound), the old value of a modified cell (empty shown as
        /// &lt;null&gt;), the soft-validation message and the ICE message.
        /// </summary>
        public string SetMultipleToolTips(MsiCellView cellView, object parameter)
        {
            var tooltip = "";
            if (parameter != null)
            {
                if (cellView.CellState(StateFlags.Invalid))
                {
                    var errorToolTip = string.Format("{0} {1}", ResxTranslationProvider.TranslateFromResource("ToolTipDataValidationError"), parameter);
                    tooltip += FormatToolTip(errorToolTip, 80);
                }
            }
            if (cellView.CellState(StateFlags.Modified) && cellView.OldValue != null)
            {
                var modifiedToolTip = string.Format("{0} {1}", ResxTranslationProvider.TranslateFromResource("ToolTipOldValue"), string.IsNullOrEmpty(cellView.OldValue.ToString()) ? "<null>" : cellView.OldValue);
                tooltip += FormatToolTip(modifiedToolTip, 80);
            }
            if (cellView.CellState(StateFlags.SoftInvalid))
            {
                if (!string.IsNullOrEmpty(cellView.SoftValidationResult))
                {
                    var softValidationToolTip = string.Format("{0} {1}", ResxTranslationProvider.TranslateFromResource("ToolTipSoftValidationError"), cellView.SoftValidationResult);
                    tooltip += FormatToolTip(softValidationToolTip, 80);
                }
            }
            if (!string.IsNullOrEmpty(cellView.IceValidationResult))
            {
                if (cellView.CellState(StateFlags.IceInvalid) || cellView.CellState(StateFlags.IceWarning))
                {
                    var iceValidationToolTip = cellView.IceValidationResult;
                    tooltip += FormatToolTip(iceValidationToolTip, 80);
                }
            }
            // Strips the trailing blank line. Where NewLine is \r\n, four characters are two
            // NewLine sequences, so "A\r\n\r\n" becomes "A".
            if (tooltip.EndsWith(Environment.NewLine))
                tooltip = tooltip.Remove(tooltip.Length - 4, 4);

            return tooltip;
        }

        /// <summary>
        /// Wraps the part only when it is longer than maxTipLength, then appends two line breaks as
        /// a separator.
        /// </summary>
        public string FormatToolTip(string toolTipPart, int maxTipLength)
        {
            var tempToolTipPart = toolTipPart;
            if (toolTipPart.Length > maxTipLength)
                toolTipPart = BreakToolTip(tempToolTipPart, maxTipLength);
            toolTipPart = toolTipPart + Environment.NewLine + Environment.NewLine;
            return toolTipPart;
        }

        /// <summary>
        /// Copies the text one character at a time and inserts a line break after every maxLength
        /// characters. At each break it looks for whitespace 1 to 9 characters past the current
        /// index. If there is any, it extends the line to the last such whitespace before breaking;
        /// otherwise it breaks mid-word.
        /// </summary>
        public string BreakToolTip(string toolTip, int maxLength)
        {
            string finalToolTip = "";
            int count = 0;
            for (int i = 0; i < toolTip.Length; i++)
            {
                finalToolTip += toolTip[i];
                count++;
                if (count == maxLength)
                {
                    Regex regex = new Regex(@"\s");
                    MatchCollection matches = regex.Matches(toolTip);
                    int maxLastIndexOfSpace = 0;
                    // Example with maxLength 80: the count reaches 80 at i = 79. Whitespace at 83
                    // and 86 both qualify, and the later one wins, so characters 80 to 86 are
                    // copied before the break.
                    foreach (Match match in matches)
                        if (match.Index > i && match.Index - i < 10)
                            maxLastIndexOfSpace = match.Index;
                    if (maxLastIndexOfSpace != 0)
                    {
                        while (i < maxLastIndexOfSpace)
                        {
                            i = i + 1;
                            finalToolTip += toolTip[i];
                        }
                        finalToolTip += Environment.NewLine;
                        // Counting restarts here, so the characters copied up to the whitespace
                        // belong to the finished line.
                        count = 0;
                    }
                    else
                    {
                        finalToolTip += Environment.NewLine;
                        count = 0;
                    }
                }
            }
            return finalToolTip;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new Exception();
        }
    }
}
