// Stand-in for the Xceed WPF DataGrid, which NuGet does not serve: only the members that
// ArticleRatings calls. Rows and columns are shown by WPF's own ListView and GridView, and the
// collection view is WPF's ListCollectionView. Licenser only holds the key that the program sets;
// it makes no key and checks none.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]

namespace Xceed.Wpf.DataGrid
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    /// <summary>
    /// A ListView whose GridView shows one column per visible Column, headed by its Title. Each
    /// cell is a ContentPresenter bound to the column's FieldName, so DataTemplates in the grid's
    /// resources apply to the cell values.
    /// </summary>
    public class DataGridControl : ListView
    {
        readonly GridView _GridView = new GridView();

        public DataGridControl()
        {
            View = _GridView;
            AutoCreateColumns = true;
            Columns.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (Column column in e.NewItems)
                        column.VisibleChanged += (c, a) => UpdateColumns();
                UpdateColumns();
            };
        }

        public ObservableCollection<Column> Columns { get; } = new ObservableCollection<Column>();

        public bool ReadOnly { get; set; }

        /// <summary>
        /// When on, the columns are made anew for each items source: one per public property of
        /// its items.
        /// </summary>
        public bool AutoCreateColumns { get; set; }

        public object CurrentItem
        {
            get { return Items.CurrentItem; }
            set { Items.MoveCurrentTo(value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new DataRow();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is DataRow;
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            if (!AutoCreateColumns)
                return;

            Columns.Clear();
            object first = newValue == null ? null : newValue.Cast<object>().FirstOrDefault();
            if (first == null)
                return;
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(first))
                Columns.Add(new Column() { FieldName = property.Name, Title = property.Name });
        }

        void UpdateColumns()
        {
            _GridView.Columns.Clear();
            foreach (Column column in Columns.Where(c => c.Visible))
            {
                var cell = new FrameworkElementFactory(typeof(ContentPresenter));
                cell.SetBinding(ContentPresenter.ContentProperty, new Binding(column.FieldName));
                _GridView.Columns.Add(new GridViewColumn() { Header = column.Title, CellTemplate = new DataTemplate() { VisualTree = cell } });
            }
        }
    }

    public class Column
    {
        bool _Visible = true;

        internal event EventHandler VisibleChanged;

        public string FieldName { get; set; }
        public string Title { get; set; }
        public bool IsMainColumn { get; set; }

        public bool Visible
        {
            get { return _Visible; }
            set
            {
                _Visible = value;
                if (VisibleChanged != null)
                    VisibleChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// The row container; a Control, so it raises MouseDoubleClick.
    /// </summary>
    public class DataRow : ListViewItem
    {
    }

    public class DataGridCollectionView : ListCollectionView
    {
        public DataGridCollectionView(IEnumerable source)
            : base(source as IList ?? source.Cast<object>().ToList())
        {
        }

        public new List<DataGridItemProperty> ItemProperties { get; } = new List<DataGridItemProperty>();
    }

    public class DataGridItemProperty
    {
        public DataGridItemProperty(string name, string valuePath, Type dataType, bool isReadOnly)
        {
            Name = name;
            ValuePath = valuePath;
            DataType = dataType;
            IsReadOnly = isReadOnly;
        }

        public string Name { get; private set; }
        public string ValuePath { get; private set; }
        public Type DataType { get; private set; }
        public bool IsReadOnly { get; private set; }
    }
}
