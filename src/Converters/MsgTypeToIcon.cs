/*
 * Maps an undo/redo operation type to a small icon for display. Each call builds a new BitmapImage
 * from a relative pack URI into the MSIEditor assembly's Resources/Images folder, and types
 * without a branch get no icon.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Tordadex.MsiEditor.Wpf.Converters
{
    public class MsgTypeToIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed UndoRedo.OperationType; a null or a value of another
            // type makes this unboxing cast throw instead of falling through to null.
            UndoRedo.OperationType type = (UndoRedo.OperationType)value;
            if (type == UndoRedo.OperationType.CreateRow)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/add.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.UpdateRow)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/edit1.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.UpdateCell)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/cut.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.DeleteRow)
            {
                // DeleteRow and the DeleteColumn branch below share the same del.png image.
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/del.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.DeleteColumn)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/del.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.AddNekRows)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/addrows.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.CreateTable)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/addtable.png", UriKind.Relative));
            }
            else if (type == UndoRedo.OperationType.TransformationApply)
            {
                return new BitmapImage(new Uri(@"/MSIEditor;component/Resources/Images/transform.png", UriKind.Relative));
            }
            // Reached for any operation type not tested above, so the bound image shows nothing.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Binding is one-way only; pushing a value back throws.
            throw new NotImplementedException();
        }
    }
}
