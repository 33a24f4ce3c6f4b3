/*
 * Holds one result data source for data binding. The source type is fixed at construction, and the
 * display text and tooltip raise PropertyChanged on every set, even when the value is unchanged.
 * Setting ResultData raises no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Brimerel.MIP.Platform.Simulator.ViewModels
{
    public class ResultDataSourceViewModel : INotifyPropertyChanged
    {

        string _text;
        string _toolTip;

        public event PropertyChangedEventHandler PropertyChanged;

        public ResultDataSourceViewModel(DataSourceType dataSourceType)
        {
            DataSourceType = dataSourceType;
        }

        public DataSourceType DataSourceType { get; private set; }
        public string Text { get => _text; set { _text = value; OnPropertyChanged("Text"); } }
        public string ToolTip { get => _toolTip; set { _toolTip = value; OnPropertyChanged("ToolTip"); } }

        public IEnumerable<double> ResultData { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
