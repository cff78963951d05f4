/*
 * Handles inline renaming of devices in a data grid. When an edit starts in the name column, the
 * row's current name is saved. When the edit commits, blank text is replaced by that saved name;
 * otherwise the new text is written to the row. Except in the blank case, a rename notification to
 * the application state is then queued on the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace midaLio
{
    public sealed partial class NameEditorPanel : UserControl
    {
        /// <summary>
        /// Set by OnBeginningEdit and cleared after each committed name edit. It is null if no edit
        /// began in the name column.
        /// </summary>
        private string _originalName;

        public static readonly string NameColumnHeader = StringCipher.Decode("MC9xDySe2f1REWAOJA==");

        public NameEditorPanel()
        {
            InitializeComponent();
        }

        private bool IsNameColumn(DataGridColumn column)
        {
            DataGridTextColumn textColumn = column as DataGridTextColumn;
            // Only text columns whose header string equals the decoded header count as the name
            // column.
            return textColumn != null && textColumn.Header as string == NameColumnHeader;
        }

        private void OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (IsNameColumn(e.Column))
            {
                AppleTvDevice device = e.Row.Item as AppleTvDevice;
                if (device != null)
                {
                    _originalName = device.Name;
                }
            }
        }

        private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            NameEditContext context = new NameEditContext();
            if (e.EditAction != DataGridEditAction.Commit || !IsNameColumn(e.Column))
            {
                return;
            }
            object item = e.Row.Item;
            context.Row = item as AppleTvDevice;
            if (context.Row == null)
            {
                return;
            }
            TextBox editor = e.EditingElement as TextBox;
            if (editor != null)
            {
                if (string.IsNullOrWhiteSpace(editor.Text))
                {
                    // Blank or whitespace input restores the name captured at edit start, and no
                    // rename is reported.
                    editor.Text = _originalName;
                    context.Row.Name = _originalName;
                    _originalName = null;
                    return;
                }
                context.Row.Name = editor.Text;
            }
            _originalName = null;
            // Queued at Background priority so it runs after the grid finishes the commit. The
            // context object carries the row into the callback.
            base.Dispatcher.BeginInvoke(new Action(context.NotifyRenamed), System.Windows.Threading.DispatcherPriority.Background, Array.Empty<object>());
        }

        private sealed class NameEditContext
        {
            public AppleTvDevice Row;

            internal void NotifyRenamed()
            {
                // Does nothing when AppState.Current is null.
                AppState.Current?.OnDeviceRenamed(Row);
            }
        }
    }
}
