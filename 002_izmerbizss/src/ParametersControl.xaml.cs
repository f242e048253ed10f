/*
 * Shows a device's parameters in a WPF panel and lets the user change its standard and norm. A
 * background task polls the controller about every 150 ms and pushes values and status onto the UI
 * thread through the Dispatcher; the panel stays hidden until the first poll completes. Edit mode
 * unlocks the two boxes, stops polling from overwriting them and enables Set. Each keystroke in
 * those boxes restarts a 600 ms one-shot timer whose callback checks the text against a pattern
 * and reverts to the last valid value kept in the box's Tag.
 */
using System;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using DevicesInt;
using izmer_bizss.Resources;

namespace izmer_bizss
{
    public partial class ParametersControl : IDisposable
    {
        /// <summary>
        /// Culture used for resource lookups, fixed at construction.
        /// </summary>
        private readonly CultureInfo _curCulture;

        #region controlsValue
        private Task _updateTask;
        private CancellationTokenSource _taskCancelationSource;

        /// <summary>
        /// True while the standard and norm boxes are editable; UpdateParams then leaves those two
        /// boxes alone.
        /// </summary>
        private bool _editMode;
        private Timer _etalonBoxTimer;
        private Timer _normBoxTimer;
        private const int TimerInterval = 600;

        /// <summary>
        /// The norm is one digit, a comma and one digit, such as "1,5"; the standard is "0,"
        /// followed by one to seven digits.
        /// </summary>
        private const string NormRegex = @"^[0-9]{1},[0-9]{1}$";
        private const string StandardRegex = @"^0,[0-9]{1,7}$";

        private string StandardText
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Label texts come from this resource table and are looked up in _curCulture.
        /// </summary>
        private static readonly ResourceManager Rm = new ResourceManager(typeof(Resources.izmer_bizss));

        public BizssController Controller { get; private set; }

        public ParametersControl()
        {
            InitializeComponent();
            StandardText = "0,0";
       }

        private void NormTimerCallBack(object state)
        {
            // Stops the timer so the check fires once per pause in typing; it runs on a pool
            // thread, and CheckTextBox moves the work onto the UI thread.
            _normBoxTimer.Change(Timeout.Infinite, Timeout.Infinite);

            CheckTextBox(state as TextBox, NormRegex);
        }

        private void EtalonTimerCallback(object state)
        {
            _etalonBoxTimer.Change(Timeout.Infinite, Timeout.Infinite);

            CheckTextBox(state as TextBox, StandardRegex);
        }

        public ParametersControl(BizssController controller, CultureInfo cultureInfo)
            : this()
        {
            // The passed culture replaces the shared one for every controller. Null falls back to
            // the UI culture, mapping any Russian one to neutral "ru".
            BizssController.MyCurrentCulture = cultureInfo;

            if (BizssController.MyCurrentCulture == null)
            {

                var cult = System.Globalization.CultureInfo.CurrentUICulture;

                if (cult.Name.Contains("ru") || cult.Name.Contains("RU"))
                    BizssController.MyCurrentCulture = CultureInfo.GetCultureInfo("ru");
                else
                    BizssController.MyCurrentCulture = cult;
            }
            
            _curCulture = BizssController.MyCurrentCulture;
            // The panel stays hidden until UpdateStatusText reports the first poll result.
            Visibility = Visibility.Hidden;
            Controller = controller;

            InitUi();

            // StartWorking uses _taskCancelationSource, which only ParametersControl_OnInitialized
            // creates, so that handler must have run before this line.
            StartWorking();
        }

        private void ParametersControl_OnInitialized(object sender, System.EventArgs e)
        {
            _taskCancelationSource = new CancellationTokenSource();

            // The timers are created stopped, and the TextChanged handlers arm them.
            _etalonBoxTimer = new Timer(EtalonTimerCallback, EtalonBox, Timeout.Infinite, Timeout.Infinite);
            _normBoxTimer = new Timer(NormTimerCallBack, NormBox, Timeout.Infinite, Timeout.Infinite);
        }


        private void InitUi()
        {
            SatelliteLabel.Text = Rm.GetString("Satellites", _curCulture);
            DateLabel.Text = Rm.GetString("Date", _curCulture) + '/' + Rm.GetString("Time", _curCulture);
            EtalonLabel.Text = Rm.GetString("Standard", _curCulture);
            NormLabel.Text = Rm.GetString("Norm", _curCulture);
            DelayLabel.Text = Rm.GetString("Delay", _curCulture);
            DiffLabel.Text = Rm.GetString("Difference", _curCulture);
            StatusLabel.Text = Rm.GetString("Status", _curCulture);
            SetButton.Content = Rm.GetString("Set", _curCulture);
            EditButton.Content = Rm.GetString("Edit", _curCulture);

            NormBox.Tag = "0,0";
            EtalonBox.Tag = "0,0000000";
            
            NormBox.Text = "0,0";
            EtalonBox.Text = "0,0000000";
            
            // Setting edit mode and then toggling it leaves the panel read-only with Set disabled.
            _editMode = true;
            EditButton_OnClick(null,null);
        }

        private void StartWorking()
        {
                _updateTask = new Task(Work, _taskCancelationSource.Token);
                _updateTask.Start();
        }

        private void Work()
        {
            while (true)
            {
                // Cancellation is checked only at the top of each pass, so a pass already inside a
                // device exchange runs to its end first.
                if (_taskCancelationSource.IsCancellationRequested)
                    return;
                try
                {
                    // GetParametersList throws on a device error; its message becomes the status
                    // text and polling carries on. One pass can last up to two 3000 ms timeouts
                    // plus the 150 ms pause.
                    var params_ = Controller.GetParametersList();
                    UpdateStatusText("ok");
                    UpdateParams(params_);
                    
                }
                catch (System.Exception ex)
                {
                    OnError(ex.Message);
                }

                Thread.Sleep(150);
            }
        }
        
        private void UpdateParams(System.Collections.Generic.IEnumerable<DeviceControl.ParamInfo> parsToSet)
        {
            // Runs synchronously on the UI thread. Names must match the Russian labels that
            // Getparams produces, and any other name is ignored.
            Dispatcher.Invoke(new VoidDelegate(delegate
            {
                foreach (var par in parsToSet)
                {
                    switch (par.Name)
                    {
                        case "Количество спутников":
                            SatelliteBox.Text = par.Value;
                            break;
                        case "Качество сигнала":
                            QSignalBox.Text = par.Value;
                            break;
                        case "Дата/Время":
                            DateBox.Text = par.Value;
                            break;
                        case "Эталон":
                            // In edit mode the user's text is kept instead of the device value.
                            if (!_editMode)
                                EtalonBox.Text = par.Value;
                            break;
                        case "Норма":
                            if(!_editMode)
                                NormBox.Text = par.Value;
                            break;
                        case "Задержка":
                            DelayBox.Text = par.Value;
                            break;
                        case "Разница":
                            DiffBox.Text = par.Value;
                            break;
                    }
                }
            }));
        }

        private void CheckTextBox(TextBox box, string mask)
        {
            Dispatcher.Invoke(new VoidDelegate(delegate
            {
                // A match stores the text in Tag as the new fallback. A mismatch restores the
                // previous valid text, which raises TextChanged and arms the timer once more
                // before settling.
                if (Regex.IsMatch(box.Text, mask))
                {
                    box.Tag = box.Text;
                }
                else
                {
                    box.Text = box.Tag.ToString();
                }
            }));
        }

        private void UpdateStatusText(string message)
        {
            Dispatcher.Invoke(new VoidDelegate(delegate
            {
                // The first status, whether success or error, makes the panel visible.
                if(Visibility == Visibility.Hidden)
                    Visibility = Visibility.Visible;
                if (StatusBox.Text != null && StatusBox.Text != message)
                    StatusBox.Text = message;
            }));
        }

        private void OnError(string message)
        {
           UpdateStatusText(message);
        }

        private void EtalonBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Change(600, 0) restarts the one-shot delay on every keystroke; the null check skips
            // changes made before the timers exist.
            if(_etalonBoxTimer!=null)
            _etalonBoxTimer.Change(TimerInterval,0);
        }
        private void NormBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_normBoxTimer != null) _normBoxTimer.Change(TimerInterval, 0);
        }

        public void Dispose()
        {
            // Waits at most one second for the polling task and does not force it to stop.
            _taskCancelationSource.Cancel();
            _updateTask.Wait(1000);
        }

        #region controlActions

        private void SetButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Set is enabled only in edit mode, and after sending, the toggle returns the panel to
            // read-only mode whatever the result.
            var result=Controller.SetParameter(PrepareParams());

            if (result != "ok")
            {
               MessageBox.Show(result, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            EditButton_OnClick(null,null);
        }

        private string PrepareParams()
        {
            // The standard's fraction is padded to 7 digits and the norm's comma is removed. For
            // example, "0,123" and "1,5" give "1230000" + "15" = "123000015", the 9 digits
            // Setparams requires. Both boxes are checked first, as their timers would, so text
            // typed within the 600 ms delay is sent only when it matches, else reverted.
            CheckTextBox(EtalonBox, StandardRegex);
            CheckTextBox(NormBox, NormRegex);
            var standardStr = EtalonBox.Text.Split(new[] {','})[1];
            var zerosToAdd = 7 - standardStr.Length;
            while (zerosToAdd > 0)
            {
                standardStr += "0";
                zerosToAdd--;
            }
            var normStr = NormBox.Text.Remove(1,1);
            return standardStr + normStr;
        }

        private void EditButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Leaving edit mode through the button labelled "Reset" lets the next poll overwrite
            // the boxes with device values, which discards unsent edits.
            if (_editMode)
            {
                EditButton.Content = Rm.GetString("Edit", _curCulture);
                NormBox.IsReadOnly = true;
                EtalonBox.IsReadOnly = true;
                SetButton.IsEnabled = false;
            }
            else
            {
                EditButton.Content = Rm.GetString("Reset", _curCulture);
                NormBox.IsReadOnly = false;
                EtalonBox.IsReadOnly = false;
                SetButton.IsEnabled = true;
            }
            _editMode = !_editMode;
        }

        #endregion

        /// <summary>
        /// A parameterless delegate type, so anonymous methods can be passed to Dispatcher.Invoke.
        /// </summary>
        private delegate void VoidDelegate();

    }
}
