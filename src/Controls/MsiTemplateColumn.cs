/*
 * DataGrid column that builds MSI table cells from its XAML templates and gives each generated
 * CellControl the column's schema settings. The grid calls GenerateElement for display cells and
 * GenerateEditingElement for edit cells. Both go through a Generate overload that loads the
 * template, copies the column properties onto the control and binds its Value to DataPath. Display
 * cells get their value through CellConverter, edit cells through a two-way binding, and only edit
 * cells can receive the row being edited.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Tordadex.MsiEditor.Wpf.Converters;
using static Tordadex.MsiEditor.Schema.TableBase;
using Tordadex.MsiEditor.Lookup;

namespace Tordadex.MsiEditor.Wpf.Controls
{
    public class MsiTemplateColumn : DataGridTemplateColumn
    {
        public bool IsKeyColumn { get; set; }
        public bool IsRequired { get; set; }
        public string DataPath { get; set; }
        public int Size { get; set; }
        public Type Type { get; set; }
        public bool IsGuid { get; set; }
        public double NewWidth { get; set; }
        public MsiTemplateColumn() : base() { }
        public MsiTable Table { get; set; }
        public SpecialLookupType SpecialLookupType { get; set; }
        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributeCollection { get; set; }
        /// <summary>
        /// Passes the row only when the item is an MsiRowView with a non-null Row; any other item
        /// falls back to the row-less overload.
        /// </summary>
        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            var rowView = dataItem as MsiRowView;
            if (rowView != null && rowView.Row != null)
                return Generate(CellMode.Edit, rowView.Row);
            return Generate(CellMode.Edit);
        }
        /// <summary>
        /// Display cells never receive the row, so CellRow stays unset on them.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            return Generate(CellMode.Display);
        }
        /// <summary>
        /// Row-less variant; it matches the overload below in every step except that it never
        /// assigns CellRow.
        /// </summary>
        private FrameworkElement Generate(CellMode mode)
        {
            var converter = new CellConverter();
            var presenter = new ContentPresenter();
            var binding = new Binding(DataPath);
            if (mode == CellMode.Display)
            {
                presenter.ContentTemplate = CellTemplate;
                presenter.ContentTemplateSelector = CellTemplateSelector;
                binding.Converter = converter;
            }
            else
            {
                presenter.ContentTemplate = CellEditingTemplate;
                presenter.ContentTemplateSelector = CellEditingTemplateSelector;
                binding.Mode = BindingMode.TwoWay;
            }
            // Only ContentTemplate is loaded. When its root element is not a CellControl, the cast
            // yields null and null is returned unconfigured.
            var control = presenter.ContentTemplate.LoadContent() as CellControl;
            if (control != null)
            {
                control.IsKeyColumn = IsKeyColumn;
                control.IsRequired = IsRequired;
                control.Size = Size;
                control.Type = Type;
                // The header's text serves as the column name passed to the control.
                control.SetColumnName(Header.ToString());
                control.Mode = (mode == CellMode.Display ? CellMode.Display : CellMode.Edit);
                control.Table = Table;
                control.SpecialLookupType = SpecialLookupType;
                control.IsGuid = IsGuid;
                // A null collection leaves the control's own MaskedAttributes as they were.
                if (MaskedAttributeCollection != null)
                    control.MaskedAttributes = MaskedAttributeCollection;
                // The value binding is attached last, after every column setting has been copied
                // onto the control.
                control.SetBinding(CellControl.ValueProperty, binding);
            }
            return control;
        }
        /// <summary>
        /// Edit-cell variant that also stores the row on the control as CellRow.
        /// </summary>
        private FrameworkElement Generate(CellMode mode, MsiRow row)
        {
            var converter = new CellConverter();
            var presenter = new ContentPresenter();
            var binding = new Binding(DataPath);
            if (mode == CellMode.Display)
            {
                presenter.ContentTemplate = CellTemplate;
                presenter.ContentTemplateSelector = CellTemplateSelector;
                binding.Converter = converter;
            }
            else
            {
                presenter.ContentTemplate = CellEditingTemplate;
                presenter.ContentTemplateSelector = CellEditingTemplateSelector;
                binding.Mode = BindingMode.TwoWay;
            }
            var control = presenter.ContentTemplate.LoadContent() as CellControl;
            if (control != null)
            {
                control.IsKeyColumn = IsKeyColumn;
                control.IsRequired = IsRequired;
                control.Size = Size;
                control.Type = Type;
                control.SetColumnName(Header.ToString());
                control.Mode = (mode == CellMode.Display ? CellMode.Display : CellMode.Edit);
                control.Table = Table;
                control.CellRow = row;
                control.SpecialLookupType = SpecialLookupType;
                control.IsGuid = IsGuid;
                if (MaskedAttributeCollection != null)
                    control.MaskedAttributes = MaskedAttributeCollection;
                control.SetBinding(CellControl.ValueProperty, binding);
            }
            return control;
        }
    }
}
