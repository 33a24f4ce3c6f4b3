/*
 * Backs a window that monitors traffic on an IInstrumentCommunication. When that object also
 * implements ISimulatorSupport, the window can also drive a simulated instrument through its
 * ISimulatorController. Command and response messages arrive as events and are queued onto
 * Dispatcher. They are then split into lines, with control characters rewritten as tags such as
 * <CR>, and appended to the Commands and Responses lists, each capped at 1000 entries. Result data
 * sources, a built-in Random entry plus at most one loaded text file, supply measurement values to
 * the controller. The ICommand properties route UI actions to private handlers, and Dispatcher
 * must be set before any message is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Platform.Simulator.ViewModels
{
    /// <summary>
    /// Kind of a result data source; FindResultDataSourceItem and TrimResultDataSourceItems select
    /// entries by it.
    /// </summary>
    public enum DataSourceType
    {
        RandomData,
        ResultFile,
    }

    public class SimulatorViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of loaded result files kept in ResultDataSources; LoadResults trims down to this
        /// after each successful load.
        /// </summary>
        const int MaxResultFileCount = 1;
        /// <summary>
        /// Cap for Commands and Responses; AddItem drops the oldest entry once a list holds this
        /// many.
        /// </summary>
        const int MaxListItemCount = 1000;
        /// <summary>
        /// Appended to every command sent by ExecuteCommand, and used together with carriage return
        /// by GetLine to end lines.
        /// </summary>
        const char LineFeedCharacter = '\n';
        const char CarriageReturnCharacter = '\r';

        /// <summary>
        /// Raises the NewCommand and NewResponse events shown in the lists, and receives the text
        /// sent by ExecuteCommand and AbortCommand.
        /// </summary>
        readonly IInstrumentCommunication _communication;
        readonly ICommand _enableAdvancedModeCommand;
        readonly ICommand _resultDataSourceChangedCommand;
        readonly ICommand _loadResultsCommand;
        readonly ICommand _setNextCommandStatusCommand;
        readonly ICommand _clearCommandsCommand;
        readonly ICommand _clearResponsesCommand;
        readonly ICommand _executeCommandCommand;
        readonly ICommand _abortCommandCommand;
        readonly ObservableCollection<ResultDataSourceViewModel> _resultDataSources = new ObservableCollection<ResultDataSourceViewModel>();
        readonly ObservableCollection<string> _commands = new ObservableCollection<string>();
        readonly ObservableCollection<string> _responses = new ObservableCollection<string>();
        /// <summary>
        /// Null when the communication object is not ISimulatorSupport or returns no controller;
        /// every simulator call goes through a null-conditional access or a null check.
        /// </summary>
        readonly ISimulatorController _controller;

        string _title;
        ResultDataSourceViewModel _selectedResultDataSource;
        bool _enableAdvancedSimulatorControls;
        int _statusCode;
        bool _showLineTerminators;
        /// <summary>
        /// Both flags default to true, so traffic is shown from the start once Dispatcher is set.
        /// </summary>
        bool _monitorCommands = true;
        bool _monitorResponses = true;
        /// <summary>
        /// Starts empty rather than null, and ExecuteCommand resets it to empty.
        /// </summary>
        string _instrumentCommand = string.Empty;

        /// <summary>
        /// Subscribes to both communication events first; messages raised before Dispatcher is
        /// assigned are dropped by the handlers, not kept for later.
        /// </summary>
        public SimulatorViewModel(IInstrumentCommunication communication, string serial)
        {
            _communication = communication;
            _enableAdvancedModeCommand = new RelayCommand(EnableAdvancedMode);
            _resultDataSourceChangedCommand = new RelayCommand(ResultDataSourceChanged);
            _loadResultsCommand = new RelayCommand(LoadResults);
            _setNextCommandStatusCommand = new RelayCommand(SetNextCommandStatus);
            _clearCommandsCommand = new RelayCommand(ClearCommands);
            _clearResponsesCommand = new RelayCommand(ClearResponses);
            _executeCommandCommand = new RelayCommand(ExecuteCommand);
            _abortCommandCommand = new RelayCommand(AbortCommand);

            communication.NewCommand += Communication_NewCommand;
            communication.NewResponse += Communication_NewResponse;

            // Title and simulator setup depend on whether communication also implements
            // ISimulatorSupport; any other connection only gets monitoring.
            var simulatorSupport = communication as ISimulatorSupport;
            if (simulatorSupport != null)
            {
                Title = string.Format("Simulator: {0}", serial);
                var controller = simulatorSupport.GetSimulatorController();
                _controller = controller;
                // The Random entry is created and selected even when the controller is null, and
                // trimming removes only file entries, so it stays in ResultDataSources.
                InitializeSimulatorControls();
                // Pushes the Random entry's ResultData to the controller once at start.
                if (controller != null)
                    InitializeSimulator(controller);
            }
            else
            {
                Title = string.Format("Monitor: {0}", serial);
            }
        }

        #region Public events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public properties

        public ObservableCollection<ResultDataSourceViewModel> ResultDataSources => _resultDataSources;
        public ObservableCollection<string> Commands => _commands;
        public ObservableCollection<string> Responses => _responses;

        public ICommand EnableAdvancedModeCommand => _enableAdvancedModeCommand;
        public ICommand ResultDataSourceChangedCommand => _resultDataSourceChangedCommand;
        public ICommand LoadResultsCommand => _loadResultsCommand;
        public ICommand SetNextCommandStatusCommand => _setNextCommandStatusCommand;
        public ICommand ClearCommandsCommand => _clearCommandsCommand;
        public ICommand ClearResponsesCommand => _clearResponsesCommand;
        public ICommand ExecuteCommandCommand => _executeCommandCommand;
        public ICommand AbortCommandCommand => _abortCommandCommand;

        public bool ShowInstrumentCommand => false;
        /// <summary>
        /// Lets the view hide simulator controls in monitor mode or when no controller was
        /// returned.
        /// </summary>
        public bool ShowSimulatorControls => _controller != null;

        /// <summary>
        /// Assigned from outside; the communication handlers post work to it and skip messages
        /// while it is null.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }

        public string Title
        {
			get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public ResultDataSourceViewModel SelectedResultDataSource
        {
			get { return _selectedResultDataSource; }
            set
            {
                _selectedResultDataSource = value;
                OnPropertyChanged(nameof(SelectedResultDataSource));
            }
        }

        public bool EnableAdvancedSimulatorControls
        {
			get { return _enableAdvancedSimulatorControls; }
            set
            {
                _enableAdvancedSimulatorControls = value;
                OnPropertyChanged(nameof(EnableAdvancedSimulatorControls));
            }
        }

        public int StatusCode
        {
			get { return _statusCode; }
            set
            {
                _statusCode = value;
                OnPropertyChanged(nameof(StatusCode));
            }
        }

        public bool MonitorCommands
        {
			get { return _monitorCommands; }
            set
            {
                _monitorCommands = value;
                OnPropertyChanged(nameof(MonitorCommands));
            }
        }

        public bool MonitorResponses
        {
			get { return _monitorResponses; }
            set
            {
                _monitorResponses = value;
                OnPropertyChanged(nameof(MonitorResponses));
            }
        }

        public bool ShowLineTerminators
        {
			get { return _showLineTerminators; }
            set
            {
                _showLineTerminators = value;
                OnPropertyChanged(nameof(ShowLineTerminators));
            }
        }

        public string InstrumentCommand
        {
			get { return _instrumentCommand; }
            set
            {
                _instrumentCommand = value;
                OnPropertyChanged(nameof(InstrumentCommand));
            }
        }

        #endregion

        #region Protected methods

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Private helpers

        private void InitializeSimulatorControls()
        {
            // Clearing first means a repeated call leaves exactly one Random entry and drops any
            // loaded files.
            _resultDataSources.Clear();

            var randomItem = CreateRandomDataItem();
            _resultDataSources.Add(randomItem);

            SelectRandomResultDataSource();
        }

        private void InitializeSimulator(ISimulatorController controller)
        {
            // Reads SelectedResultDataSource, so InitializeSimulatorControls must run first to
            // select the Random entry.
            var values = GetResultData(SelectedResultDataSource);
            controller.SetMeasurementResults(values);
        }

        private void SetSimulatorResultData(IEnumerable<double> values)
        {
            // With no controller this does nothing.
            _controller?.SetMeasurementResults(values);
        }

        private void SetSimulatorNextCommandError(int statusCode)
        {
            _controller?.SetNextCommandStatus(statusCode);
        }

        private void SelectResultDataSource(ResultDataSourceViewModel item)
        {
            // Only sets the property; values reach the controller through ResultDataSourceChanged,
            // not through this method.
            SelectedResultDataSource = item;
        }

        private void SelectRandomResultDataSource()
        {
            var item = FindResultDataSourceItem(DataSourceType.RandomData);
            SelectResultDataSource(item);
        }

        /// <summary>
        /// Returns the first entry of the given type in collection order, or null if there is none.
        /// </summary>
        private ResultDataSourceViewModel FindResultDataSourceItem(DataSourceType dataSourceType)
        {
            foreach (var item in _resultDataSources)
                if (item.DataSourceType == dataSourceType)
                    return item;

            return null;
        }

        List<ResultDataSourceViewModel> GetResultDataSourceItems(DataSourceType dataSourceType)
        {
            var result = new List<ResultDataSourceViewModel>();

            foreach (var item in _resultDataSources)
                if (item.DataSourceType == dataSourceType)
                    result.Add(item);

            return result;
        }

        /// <summary>
        /// Removes entries of dataSourceType, oldest first in collection order, until at most
        /// maxCount remain, and never removes keepItem. Example: with maxCount 1, files [A, B] and
        /// keepItem B, count starts at 1; A is removed, count reaches 0 and the loop stops, leaving
        /// [B].
        /// </summary>
        void TrimResultDataSourceItems(DataSourceType dataSourceType, int maxCount,
            ResultDataSourceViewModel keepItem)
        {
            var items = GetResultDataSourceItems(dataSourceType);

            if (items.Count > maxCount)
            {
                var count = items.Count - maxCount;

                // Iterates the separate list from GetResultDataSourceItems, so removing from
                // _resultDataSources does not disturb the loop.
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];

                    if (item != keepItem)
                    {
                        _resultDataSources.Remove(item);

                        count -= 1;
                        if (count == 0)
                            break;
                    }
                }
            }
        }

        private void EnableAdvancedMode(object obj)
        {
            EnableAdvancedSimulatorControls = true;
        }

        private void ResultDataSourceChanged(object obj)
        {
            // Anything that is not a ResultDataSourceViewModel becomes null here, and the
            // resulting null values are passed to the controller as they are.
            var values = GetResultData(obj as ResultDataSourceViewModel);
            SetSimulatorResultData(values);
        }

        private void LoadResults(object obj)
        {
            // A cancelled dialog leaves the sources and the selection unchanged.
            if (QueryResultFileName(out string path))
            {
                var data = ReadResultFile(path);
                // An empty list means the file could not be read, held a line that is not a
                // number, or held no numbers; the Random entry is then selected instead.
                if (data.Count > 0)
                {
                    var fileName = Path.GetFileName(path);
                    var item = CreateResultFileItem(fileName);
                    item.ResultData = data;
                    _resultDataSources.Add(item);
                    SelectResultDataSource(item);

                    // Trimming after adding keeps only this newest file, since MaxResultFileCount
                    // is 1.
                    TrimResultDataSourceItems(DataSourceType.ResultFile, MaxResultFileCount, item);
                }
                else
                {
                    SelectRandomResultDataSource();
                }
            }
        }

        private void SetNextCommandStatus(object obj)
        {
            // obj must be a boxed int; null or any other type, such as a string parameter, makes
            // the cast throw.
            int code = (int)obj;
            SetSimulatorNextCommandError(code);
        }

        private void ClearCommands(object obj)
        {
            _commands.Clear();
        }

        private void ClearResponses(object obj)
        {
            _responses.Clear();
        }

        private void ExecuteCommand(object obj)
        {
            var cmd = obj as string;
            if (!string.IsNullOrEmpty(cmd))
            {
                // A single line feed ends every command; null, empty or non-string input sends
                // nothing.
                _communication.SendCommand($"{cmd}{LineFeedCharacter}");
            }
            // The input text is cleared whether or not anything was sent.
            InstrumentCommand = string.Empty;
        }

        private void AbortCommand(object obj)
        {
            // Sends the lone ESC character (0x1B) with no line feed appended.
            _communication.SendCommand("\x1b");
        }

        private static ResultDataSourceViewModel CreateRandomDataItem()
        {
            return new ResultDataSourceViewModel(DataSourceType.RandomData)
            {
                Text = "Random",
                ToolTip = "Generates random measurement data.",
            };
        }

        private static ResultDataSourceViewModel CreateResultFileItem(string fileName)
        {
            return new ResultDataSourceViewModel(DataSourceType.ResultFile)
            {
                Text = fileName,
                ToolTip = "Reads measurement data from current file.",
            };
        }

        private static OpenFileDialog CreateOpenResultFileDialog()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Result files (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = ".txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Multiselect = false,
            };

            return dialog;
        }

        private static IEnumerable<double> GetResultData(ResultDataSourceViewModel item)
        {
            // No item yields null rather than an exception.
            return item?.ResultData;
        }

        /// <summary>
        /// Splits value into lines and escapes each one. With removeLineTerminators false, a line
        /// keeps its ending, which EscapeString turns into tags such as &lt;CR&gt;&lt;LF&gt;.
        /// </summary>
        private static IEnumerable<string> GetLines(string value, bool removeLineTerminators)
        {
            var lines = SplitToLines(value, removeLineTerminators);
            var list = new List<string>();
            foreach (var item in lines)
            {
                var text = EscapeString(item);
                list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Keeps the list bounded: at 1000 items one entry is removed from the front and one added,
        /// so the count stays at 1000.
        /// </summary>
        private static void AddItem(IList<string> collection, string value, int maxItems)
        {
            if (collection.Count >= maxItems)
                collection.RemoveAt(0);
            collection.Add(value);
        }

        /// <summary>
        /// Shows a modal file dialog; path is null whenever false is returned.
        /// </summary>
        private static bool QueryResultFileName(out string path)
        {
            var dialog = CreateOpenResultFileDialog();
            if (dialog.ShowDialog() == true)
            {
                path = dialog.FileName;
                return true;
            }

            path = null;
            return false;
        }

        private static List<double> ReadResultFile(string path)
        {
            var result = new List<double>();
            try
            {
                using (var reader = new StreamReader(path))
                {
                    while (true)
                    {
                        var line = reader.ReadLine();
                        if (line == null)
                            break;

                        // Blank lines are skipped. Every other line must hold exactly one number
                        // in invariant format with a dot decimal, e.g. "12.5"; otherwise Convert
                        // throws and the catch below empties the result.
                        if (string.IsNullOrWhiteSpace(line) == false)
                        {
                            var value = Convert.ToDouble(line, CultureInfo.InvariantCulture);
                            result.Add(value);
                        }
                    }

                    reader.Close();
                }
            }
            catch
            {
                // A file that cannot be read or parsed whole gives no values, not a truncated list.
                result.Clear();
            }

            return result;
        }

        #endregion

        #region String helpers

        /// <summary>
        /// Shared by IndexOfAny in GetLine and by IsLineTerminator.
        /// </summary>
        private static readonly char[] EndOfLineCharacters = new char[] { LineFeedCharacter, CarriageReturnCharacter };

        /// <summary>
        /// Calls GetLine until it reports the end; an empty value gives an empty list.
        /// </summary>
        private static IEnumerable<string> SplitToLines(string value, bool removeLineTerminators)
        {
            int startIndex = 0;
            var result = new List<string>();

            while (true)
            {
                string line;
                var ok = GetLine(value, removeLineTerminators, ref startIndex, out line);
                if (ok == false)
                    break;

                result.Add(line);
            }

            return result;
        }

        /// <summary>
        /// Reads one line from startIndex and moves startIndex past its terminator. CR followed by
        /// LF, or LF followed by CR, counts as one terminator, but two equal characters end two
        /// lines. Example: for "AB\r\nC" from 0 it finds '\r' at 2 and extends termLength to 4. It
        /// returns "AB" (or "AB\r\n" when terminators are kept) and sets startIndex to 4. The next
        /// call returns "C", and the third returns false.
        /// </summary>
        private static bool GetLine(string value, bool removeLineTerminators, ref int startIndex, out string line)
        {
            if (startIndex >= value.Length)
            {
                line = string.Empty;
                startIndex = value.Length;
                return false;
            }

            var index = value.IndexOfAny(EndOfLineCharacters, startIndex);
            if (index >= 0)
            {
                var ch = value[index];
                int termLength = index + 1;
                // Guards the look-ahead so a terminator at the very end of the string is not read
                // past.
                if (termLength < value.Length)
                {
                    var ch2 = value[termLength];
                    if (IsLineTerminator(ch2) && ch2 != ch)
                        termLength++;
                }

                if (removeLineTerminators)
                    line = value.Substring(startIndex, index - startIndex);
                else
                    line = value.Substring(startIndex, termLength - startIndex);

                startIndex = termLength;
            }
            else
            {
                // Text after the last terminator is returned as a final line with no ending.
                line = value.Substring(startIndex);
                startIndex = value.Length;
            }

            return true;
        }

        private static bool IsLineTerminator(char character)
        {
            var text = new string(EndOfLineCharacters);
            if (text.IndexOf(character) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Replaces each control character with a tag from FormatCharacterValue and copies the runs
        /// of text between them. Example: "OK\r\n" becomes "OK&lt;CR&gt;&lt;LF&gt;". A string with
        /// no control characters is returned as the same instance, without building a new one.
        /// </summary>
        static string EscapeString(string value)
        {
            var array = value.ToCharArray();
            var index = IndexOfSpecialChar(array, 0);
            if (index >= 0)
            {
                var sb = new StringBuilder();
                int stringStartIndex = 0;

                do
                {
                    int substringLength = index - stringStartIndex;
                    if (substringLength > 0)
                        sb.Append(array, stringStartIndex, substringLength);

                    var text = FormatCharacterValue(array[index]);
                    sb.Append(text);

                    stringStartIndex = index + 1;
                    index = IndexOfSpecialChar(array, stringStartIndex);
                } while (index >= 0);

                {
                    // Copies the text that follows the last control character, if there is any.
                    int substringLength = array.Length - stringStartIndex;
                    if (substringLength > 0)
                        sb.Append(array, stringStartIndex, substringLength);
                }

                return sb.ToString();
            }
            else
                return value;
        }

        static int IndexOfSpecialChar(char[] array, int startIndex)
        {
            for (int i = startIndex; i < array.Length; i++)
            {
                if (IsSpecialCharacter(array[i]))
                    return i;
            }

            return -1;
        }

        static bool IsSpecialCharacter(char value)
        {
            // char.IsControl covers U+0000–U+001F and U+007F–U+009F, so the hex tag below always
            // fits in two digits.
            if (char.IsControl(value))
                return true;
            
            return false;
        }

        static string FormatCharacterValue(char value)
        {
            var intValue = Convert.ToInt32(value);
            switch (intValue)
            {
                case 0x00:
                    return "<NUL>";
                case 0x0a:
                    return "<LF>";
                case 0x0d:
                    return "<CR>";
                case 0x1b:
                    return "<ESC>";
                default:
                    // Any other control character becomes a hex tag; e.g. 0x07 gives "<x07>" and
                    // 0x7F gives "<x7F>".
                    return $"<x{intValue:X2}>";
            }
        }

        #endregion

        #region Communication event handlers

        private void HandleCommand(string command)
        {
            // ShowLineTerminators is read when the queued call runs, not when the message arrived.
            // Empty lines, which come from consecutive terminators once these are removed, are
            // skipped.
            foreach (var item in GetLines(command, !ShowLineTerminators))
            {
                if (item != string.Empty)
                    AddItem(_commands, item, MaxListItemCount);
            }
        }

        /// <summary>
        /// Same handling as HandleCommand, applied to the Responses list.
        /// </summary>
        private void HandleResponse(string response)
        {
            foreach (var item in GetLines(response, !ShowLineTerminators))
            {
                if (item != string.Empty)
                    AddItem(_responses, item, MaxListItemCount);
            }
        }

        private void Communication_NewResponse(object sender, CommunicationMessageEventArgs e)
        {
            // The monitor flag is checked on the raising thread when the message arrives; messages
            // that arrive while it is false are never shown later.
            if (MonitorResponses && Dispatcher != null)
            {
                // BeginInvoke queues the work, so the bound collection is changed on the
                // dispatcher's thread and the sender is not blocked.
                Dispatcher.BeginInvoke(new Action<string>(HandleResponse), e.Message);
            }
        }

        private void Communication_NewCommand(object sender, CommunicationMessageEventArgs e)
        {
            if (MonitorCommands && Dispatcher != null)
            {
                Dispatcher.BeginInvoke(new Action<string>(HandleCommand), e.Message);
            }
        }

        #endregion
    }
}
