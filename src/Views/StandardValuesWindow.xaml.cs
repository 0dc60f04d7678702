/*
 * A modal WPF dialog that edits a per-sheet set of limit values, shows the groups only for the
 * sheets in SelectedSheets, and hands back a filled StandardValues in Result together with a
 * CloseReason. Four linkage methods turn a combo-box choice (voltage class or level) into default
 * limits, writing each default into both the field's Text and its Tag so the reset buttons can
 * restore it. The isInitializing flag makes the linkage methods return early until the constructor
 * finishes, and is raised briefly inside the harmonic current linkage. SetValues restores an
 * earlier result after construction. Next validates and parses strictly, Previous saves whatever
 * parses, and Cancel or closing the window saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Power_Quality_Analyser.Model;

namespace Power_Quality_Analyser.Views
{
    public partial class StandardValuesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Names of the sheets chosen by the caller; IsSheetSelected matches them by exact string,
        /// and every visibility, restore, save and validate step is gated by that check.
        /// </summary>
        public List<string> SelectedSheets { get; private set; }
        /// <summary>
        /// Stays null until Next or Previous runs; each save builds a fresh instance and fills only
        /// the groups whose sheet is selected.
        /// </summary>
        public StandardValues Result { get; private set; }
        /// <summary>
        /// Set by the Next, Previous and Cancel buttons, and by Window_Closing when none of them
        /// ran, so the caller can tell which way the dialog was left.
        /// </summary>
        public DialogCloseReason CloseReason { get; private set; } // Stores the result status

        /// <summary>
        /// Raised only through OnPropertyChanged, which in the shown code is called only by the
        /// WindowTitle setter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the null-conditional call so nothing is raised when no binding has subscribed.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Backing field for WindowTitle, bound through DataContext = this.
        /// </summary>
        private string _windowTitle = "国标参数独立配置";
        /// <summary>
        /// Starts true so that selection changes fired during InitializeComponent and
        /// InitializeData cannot run the linkage methods before all controls and
        /// HarmonicCurrentItems exist.
        /// </summary>
        private bool isInitializing = true;

        /// <summary>
        /// Only raises PropertyChanged when the text really changes.
        /// </summary>
        public string WindowTitle
        {
            get { return _windowTitle; }
            set { if (_windowTitle != value) { _windowTitle = value; OnPropertyChanged(nameof(WindowTitle)); } }
        }

        // Visibility controls
        public Visibility IsVoltageDeviationVisible => IsSheetSelected("供电电压偏差") ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Like the voltage deviation property above, each group's visibility is computed from
        /// IsSheetSelected on every read; no change notice is raised for these, and SelectedSheets
        /// is set only in the constructor.
        /// </summary>
        public Visibility IsFrequencyVisible => IsSheetSelected("频率偏差") ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsVoltageUnbalanceVisible => IsSheetSelected("电压不平衡度") ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsHarmonicVoltageVisible => IsSheetSelected("谐波电压") ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsHarmonicCurrentVisible => IsSheetSelected("谐波电流") ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsFlickerVisible => IsSheetSelected("闪变") ? Visibility.Visible : Visibility.Collapsed;

        // ComboBox Items
        public string[] CbVoltageClassDevItems { get; } = new string[] { "单相220V", "三相20kV及以下", "三相35kV及以上" };
        /// <summary>
        /// Voltage levels as strings; the linkage methods parse the selected string as a double and
        /// compare it with exact values such as 6, 10, 35 and 66.
        /// </summary>
        public string[] CbVoltageLevelItems { get; } = new string[] { "0.38", "6", "10", "35", "66", "110" };
        /// <summary>
        /// Capacity choices; UpdateHarmonicCurrentLinkage selects one of these strings by exact
        /// match, so each target it picks must stay in this list.
        /// </summary>
        public string[] CbShortCircuitCapacityHCItems { get; } = new string[] { "10", "100", "250", "500", "750" };
        public string[] CbVoltageLevelFlickerItems { get; } = new string[] { "≤110kV", "≥110kV" };

        // Data collection
        public ObservableCollection<HarmonicCurrentItem> HarmonicCurrentItems { get; set; }

        /// <summary>
        /// SelectedSheets is assigned before InitializeComponent so that the visibility properties
        /// can answer correctly as soon as bindings first read them.
        /// </summary>
        public StandardValuesWindow(List<string> selectedSheets, Window owner)
        {
            this.SelectedSheets = selectedSheets;
            InitializeComponent();
            this.Owner = owner;

            // Collection initialization
            HarmonicCurrentItems = new ObservableCollection<HarmonicCurrentItem>();
            // Builds exactly 24 rows, one per harmonic order from 2 to 25, so row i holds order i
            // + 2; the reference tables and HarmonicCurrentStandards are indexed the same way.
            for (int i = 0; i < 24; i++)
            {
                int harmonicOrder = i + 2; // 第2次到第25次
                HarmonicCurrentItems.Add(new HarmonicCurrentItem
                {
                    Label = string.Format("第 {0} 次电流谐波:", harmonicOrder),
                    Value = ""
                });
            }

            // Set only after HarmonicCurrentItems is created, so the items control binds to the
            // filled collection.
            this.DataContext = this;

            // Runs while isInitializing is still true, so the CbCompareMode change it makes cannot
            // trigger any linkage.
            InitializeData();

            // From here on, selection changes run the linkage methods.
            isInitializing = false;

            BindLoseFocusEvent(this);
            // The linkage methods are called explicitly because SelectionChanged does not fire for
            // a selection that was already in place, so without these calls the linked fields and
            // their Tags would stay empty.
            UpdateVoltageDeviationLinkage();
            UpdateHarmonicVoltageLinkage();
            UpdateHarmonicCurrentLinkage();
            UpdateFlickerLinkage();
        }

        /// <summary>
        /// Meant to be called after construction; it returns at once on null and restores only the
        /// groups whose sheet is selected. On any exception it resets every group to its defaults
        /// instead of leaving a half-restored form.
        /// </summary>
        public void SetValues(StandardValues previousValues)
        {
            if (previousValues == null) return;

            try
            {
                // Selection changes made below run the linkage methods, which set each field's
                // Tag, the default its reset button restores, for the restored level. Each group's
                // fields are restored after its combo box, so they keep the earlier input.

                if (this.CbCompareMode != null && previousValues.CompareMode >= 0 && previousValues.CompareMode <= 1)
                {
                    // Only indexes 0 and 1 are accepted; any other stored value leaves the current
                    // mode untouched.
                    this.CbCompareMode.SelectedIndex = previousValues.CompareMode;
                }

                if (IsSheetSelected("供电电压偏差"))
                {
                    if (this.CbVoltageClassDev != null)
                    {
                        // When the stored class text is not one of the combo items, the class is
                        // inferred from the stored nominal voltage.
                        if (this.CbVoltageClassDev.Items.Contains(previousValues.DevVoltageClass))
                            this.CbVoltageClassDev.SelectedItem = previousValues.DevVoltageClass;
                        else
                        {
                            // For example 0.22 gives index 0, 35 gives index 2, and 10 falls
                            // between and gives index 1.
                            if (previousValues.DevNominalVoltage <= 0.22) this.CbVoltageClassDev.SelectedIndex = 0;
                            else if (previousValues.DevNominalVoltage >= 35) this.CbVoltageClassDev.SelectedIndex = 2;
                            else this.CbVoltageClassDev.SelectedIndex = 1;
                        }
                    }
                    if (this.TxtNominalVoltageDev != null) this.TxtNominalVoltageDev.Text = previousValues.DevNominalVoltage.ToString();
                    if (this.TxtVoltageDevUpper != null) this.TxtVoltageDevUpper.Text = previousValues.VoltageDeviationUpperStandard.ToString();
                    if (this.TxtVoltageDevLower != null) this.TxtVoltageDevLower.Text = previousValues.VoltageDeviationLowerStandard.ToString();
                }

                if (IsSheetSelected("频率偏差"))
                {
                    if (this.TxtFrequencyStandard != null) this.TxtFrequencyStandard.Text = previousValues.FrequencyStandard.ToString();
                    if (this.TxtNominalFrequency != null) this.TxtNominalFrequency.Text = previousValues.NominalFrequency.ToString();
                }

                if (IsSheetSelected("电压不平衡度"))
                {
                    if (this.TxtVoltageUnbalance1 != null) this.TxtVoltageUnbalance1.Text = previousValues.VoltageUnbalanceStandard1.ToString();
                    if (this.TxtVoltageUnbalance2 != null) this.TxtVoltageUnbalance2.Text = previousValues.VoltageUnbalanceStandard2.ToString();
                    if (this.TxtVoltageUnbalance3 != null) this.TxtVoltageUnbalance3.Text = previousValues.VoltageUnbalanceStandard3.ToString();
                }

                if (IsSheetSelected("谐波电压"))
                {
                    // A stored level missing from the list leaves the current selection, and with
                    // it the defaults linked to that selection.
                    if (this.CbVoltageLevelHV != null && this.CbVoltageLevelHV.Items.Contains(previousValues.HvVoltageLevel))
                        this.CbVoltageLevelHV.SelectedItem = previousValues.HvVoltageLevel;

                    if (this.TxtTHDStandard != null) this.TxtTHDStandard.Text = previousValues.THDStandard.ToString();
                    if (this.TxtOddHarmonic != null) this.TxtOddHarmonic.Text = previousValues.OddHarmonicStandard.ToString();
                    if (this.TxtEvenHarmonic != null) this.TxtEvenHarmonic.Text = previousValues.EvenHarmonicStandard.ToString();
                }

                if (IsSheetSelected("谐波电流"))
                {
                    if (this.CbVoltageLevelHC != null && this.CbVoltageLevelHC.Items.Contains(previousValues.HcVoltageLevel))
                        this.CbVoltageLevelHC.SelectedItem = previousValues.HcVoltageLevel;

                    if (this.CbShortCircuitCapacityHC != null)
                    {
                        // The capacity is stored as a double, so it is turned back into text to
                        // match a combo item; 100.0 becomes "100" and matches, while a fractional
                        // value would not.
                        string capStr = previousValues.HcCapacity.ToString();
                        if (this.CbShortCircuitCapacityHC.Items.Contains(capStr))
                            this.CbShortCircuitCapacityHC.SelectedItem = capStr;
                    }

                    if (this.HarmonicCurrentItemsControl != null)
                    {
                        // Bounded by both lengths, so a shorter stored array restores only its
                        // leading orders and leaves the rest at their linked defaults.
                        for (int i = 0; i < HarmonicCurrentItems.Count && i < previousValues.HarmonicCurrentStandards.Length; i++)
                        {
                            HarmonicCurrentItems[i].Value = previousValues.HarmonicCurrentStandards[i].ToString();
                        }
                    }
                }

                if (IsSheetSelected("闪变"))
                {
                    if (this.CbVoltageLevelFlicker != null && this.CbVoltageLevelFlicker.Items.Contains(previousValues.FlickerVoltageLevel))
                        this.CbVoltageLevelFlicker.SelectedItem = previousValues.FlickerVoltageLevel;

                    if (this.TxtFlickerStandard != null) this.TxtFlickerStandard.Text = previousValues.FlickerStandard.ToString();
                }

                isInitializing = false;
            }
            catch (Exception ex)
            {
                // After a failure, every group is reset to its defaults: InitializeData restores
                // the fixed fields and the four linkage calls refill the linked ones from the
                // current selections.
                Console.WriteLine("恢复数据时出错: " + ex.Message);
                InitializeData();
                isInitializing = false;

                UpdateVoltageDeviationLinkage();
                UpdateHarmonicVoltageLinkage();
                UpdateHarmonicCurrentLinkage();
                UpdateFlickerLinkage();
            }
        }

        /// <summary>
        /// Saves current inputs to Result without validation (for navigation between dialogs)
        /// </summary>
        private void SaveCurrentInputWithoutValidation()
        {
            try
            {
                // A new instance each time, so fields whose text does not parse keep whatever a
                // new StandardValues holds rather than values from an earlier save.
                Result = new StandardValues();

                if (this.CbCompareMode != null) Result.CompareMode = this.CbCompareMode.SelectedIndex;

                if (IsSheetSelected("供电电压偏差"))
                {
                    // If no class is selected, SelectedItem is null and the exception ends the
                    // save here; the catch below swallows it, so Result keeps only the fields
                    // filled so far.
                    if (this.CbVoltageClassDev != null) Result.DevVoltageClass = this.CbVoltageClassDev.SelectedItem.ToString();
                    if (this.TxtNominalVoltageDev != null && double.TryParse(this.TxtNominalVoltageDev.Text, out double nv)) Result.DevNominalVoltage = nv;
                    if (this.TxtVoltageDevUpper != null && double.TryParse(this.TxtVoltageDevUpper.Text, out double vu)) Result.VoltageDeviationUpperStandard = vu;
                    if (this.TxtVoltageDevLower != null && double.TryParse(this.TxtVoltageDevLower.Text, out double vl)) Result.VoltageDeviationLowerStandard = vl;
                }

                if (IsSheetSelected("频率偏差"))
                {
                    if (this.TxtFrequencyStandard != null && double.TryParse(this.TxtFrequencyStandard.Text, out double fs)) Result.FrequencyStandard = fs;
                    if (this.TxtNominalFrequency != null && double.TryParse(this.TxtNominalFrequency.Text, out double nf)) Result.NominalFrequency = nf;
                }

                if (IsSheetSelected("电压不平衡度"))
                {
                    if (this.TxtVoltageUnbalance1 != null && double.TryParse(this.TxtVoltageUnbalance1.Text, out double u1)) Result.VoltageUnbalanceStandard1 = u1;
                    if (this.TxtVoltageUnbalance2 != null && double.TryParse(this.TxtVoltageUnbalance2.Text, out double u2)) Result.VoltageUnbalanceStandard2 = u2;
                    if (this.TxtVoltageUnbalance3 != null && double.TryParse(this.TxtVoltageUnbalance3.Text, out double u3)) Result.VoltageUnbalanceStandard3 = u3;
                }

                if (IsSheetSelected("谐波电压"))
                {
                    if (this.CbVoltageLevelHV != null) Result.HvVoltageLevel = this.CbVoltageLevelHV.SelectedItem.ToString();
                    if (this.TxtTHDStandard != null && double.TryParse(this.TxtTHDStandard.Text, out double thd)) Result.THDStandard = thd;
                    if (this.TxtOddHarmonic != null && double.TryParse(this.TxtOddHarmonic.Text, out double odd)) Result.OddHarmonicStandard = odd;
                    if (this.TxtEvenHarmonic != null && double.TryParse(this.TxtEvenHarmonic.Text, out double even)) Result.EvenHarmonicStandard = even;
                }

                if (IsSheetSelected("谐波电流"))
                {
                    if (this.CbVoltageLevelHC != null) Result.HcVoltageLevel = this.CbVoltageLevelHC.SelectedItem.ToString();
                    if (this.CbShortCircuitCapacityHC != null && double.TryParse(this.CbShortCircuitCapacityHC.SelectedItem.ToString(), out double cap)) Result.HcCapacity = cap;

                    if (this.HarmonicCurrentItemsControl != null)
                    {
                        for (int i = 0; i < HarmonicCurrentItems.Count; i++)
                        {
                            // Writes by row index, which relies on HarmonicCurrentStandards having
                            // at least as many entries as the 24 rows.
                            if (double.TryParse(HarmonicCurrentItems[i].Value, out double hc)) Result.HarmonicCurrentStandards[i] = hc;
                        }
                    }
                }

                if (IsSheetSelected("闪变"))
                {
                    if (this.CbVoltageLevelFlicker != null) Result.FlickerVoltageLevel = this.CbVoltageLevelFlicker.SelectedItem.ToString();
                    if (this.TxtFlickerStandard != null && double.TryParse(this.TxtFlickerStandard.Text, out double flicker)) Result.FlickerStandard = flicker;
                }
            }
            catch
            {
                // Silently ignore errors during navigation saving
            }
        }

        /// <summary>
        /// Strict counterpart of SaveCurrentInputWithoutValidation: double.Parse throws on text
        /// that does not parse and a missing selection throws on ToString, and BtnNext_Click
        /// catches either and keeps the dialog open.
        /// </summary>
        private void SaveResult()
        {
            // Replaced even if a Previous save had filled it, so Result reflects only this pass.
            Result = new StandardValues();

            if (this.CbCompareMode != null) Result.CompareMode = this.CbCompareMode.SelectedIndex;

            if (IsSheetSelected("供电电压偏差"))
            {
                Result.DevVoltageClass = this.CbVoltageClassDev.SelectedItem.ToString();
                // Already clamped to the selected class by the LostFocus call in BtnNext_Click,
                // for example "30" under the 20 kV class has become "20".
                Result.DevNominalVoltage = double.Parse(this.TxtNominalVoltageDev.Text);
                Result.VoltageDeviationUpperStandard = double.Parse(this.TxtVoltageDevUpper.Text);
                Result.VoltageDeviationLowerStandard = double.Parse(this.TxtVoltageDevLower.Text);
            }

            if (IsSheetSelected("频率偏差"))
            {
                Result.FrequencyStandard = double.Parse(this.TxtFrequencyStandard.Text);
                Result.NominalFrequency = double.Parse(this.TxtNominalFrequency.Text);
            }

            if (IsSheetSelected("电压不平衡度"))
            {
                Result.VoltageUnbalanceStandard1 = double.Parse(this.TxtVoltageUnbalance1.Text);
                Result.VoltageUnbalanceStandard2 = double.Parse(this.TxtVoltageUnbalance2.Text);
                Result.VoltageUnbalanceStandard3 = double.Parse(this.TxtVoltageUnbalance3.Text);
            }

            if (IsSheetSelected("谐波电压"))
            {
                Result.HvVoltageLevel = this.CbVoltageLevelHV.SelectedItem.ToString();
                Result.THDStandard = double.Parse(this.TxtTHDStandard.Text);
                Result.OddHarmonicStandard = double.Parse(this.TxtOddHarmonic.Text);
                Result.EvenHarmonicStandard = double.Parse(this.TxtEvenHarmonic.Text);
            }

            if (IsSheetSelected("谐波电流"))
            {
                Result.HcVoltageLevel = this.CbVoltageLevelHC.SelectedItem.ToString();
                Result.HcCapacity = double.Parse(this.CbShortCircuitCapacityHC.SelectedItem.ToString());
                for (int i = 0; i < HarmonicCurrentItems.Count; i++)
                {
                    // Every one of the 24 rows must parse; ValidateInputs has checked this, so a
                    // failure here would come from a change between the two steps.
                    Result.HarmonicCurrentStandards[i] = double.Parse(HarmonicCurrentItems[i].Value);
                }
            }

            if (IsSheetSelected("闪变"))
            {
                Result.FlickerVoltageLevel = this.CbVoltageLevelFlicker.SelectedItem.ToString();
                Result.FlickerStandard = double.Parse(this.TxtFlickerStandard.Text);
            }
        }

        /// <summary>
        /// Each reset button's Tag is expected to hold the TextBox it restores, and that TextBox's
        /// Tag holds the default written by InitializeData or a linkage method.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                // Nothing happens if the button is not wired to a TextBox or the box has no
                // default yet.
                TextBox tb = btn.Tag as TextBox;
                if (tb != null && tb.Tag != null)
                {
                    tb.Text = tb.Tag.ToString();
                }
            }
        }

        /// <summary>
        /// Restores one harmonic current row to the Tag that UpdateHarmonicCurrentLinkage stored
        /// for it.
        /// </summary>
        private void ResetHCButton_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                HarmonicCurrentItem item = btn.Tag as HarmonicCurrentItem;
                if (item != null)
                {
                    item.Value = item.Tag;
                }
            }
        }

        /// <summary>
        /// Keeps the partial input in Result so the caller can restore it with SetValues when the
        /// user comes back.
        /// </summary>
        private void BtnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // Save current input without validation before going back
            SaveCurrentInputWithoutValidation();
            // Previous uses the NO reason, which lets the caller tell it apart from OK and Cancel.
            CloseReason = DialogCloseReason.NO;
            Close();
        }

        /// <summary>
        /// Clamps the nominal voltage, validates every selected group, then saves strictly; the
        /// dialog closes only when all of these succeed.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (IsSheetSelected("供电电压偏差"))
            {
                // The LostFocus handler uses neither argument, so calling it with nulls applies
                // the same class clamp as leaving the field would.
                TxtNominalVoltageDev_LostFocus(null, null);
            }
            if (!ValidateInputs())
            {
                MessageBox.Show("输入含有非法字符或为空", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // CloseReason is set only after SaveResult succeeds, so a parse failure leaves the
                // dialog open with CloseReason unchanged.
                SaveResult();
                CloseReason = DialogCloseReason.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("错误: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Result is not touched, so it keeps whatever an earlier save put there, or null.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseReason = DialogCloseReason.Cancel;
            Close();
        }

        /// <summary>
        /// This covers closes that do not go through a button, so CloseReason is never left as None
        /// after closing.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If CloseReason hasn't been set yet (e.g. user clicked X), set to Cancel
            if (CloseReason == DialogCloseReason.None)
            {
                CloseReason = DialogCloseReason.Cancel;
            }
        }

        /// <summary>
        /// After confirmation, restores the fixed fields, sets each combo to a default index, and
        /// reruns all four linkages.
        /// </summary>
        private void BtnResetAll_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要恢复所有国标默认联动值吗？", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                InitializeData();

                isInitializing = false;

                // Changing an index here fires its SelectionChanged handler and thus the linkage
                // right away.
                if (this.CbVoltageClassDev != null) this.CbVoltageClassDev.SelectedIndex = 1; // Default usually 三相20kV及以下
                if (this.CbVoltageLevelHV != null) this.CbVoltageLevelHV.SelectedIndex = 2; // Default usually 10 (index 2)
                if (this.CbVoltageLevelHC != null) this.CbVoltageLevelHC.SelectedIndex = 2; // Default usually 10 (index 2)
                if (this.CbShortCircuitCapacityHC != null && this.CbShortCircuitCapacityHC.Items.Count > 1) this.CbShortCircuitCapacityHC.SelectedIndex = 1; // Default usually 100
                if (this.CbVoltageLevelFlicker != null) this.CbVoltageLevelFlicker.SelectedIndex = 0; // Default usually ≤110kV

                // Called again because a combo that was already at its default index raises no
                // SelectionChanged, and its fields would otherwise keep edited values.
                UpdateVoltageDeviationLinkage();
                UpdateHarmonicVoltageLinkage();
                UpdateHarmonicCurrentLinkage();
                UpdateFlickerLinkage();
            }
        }

        // Event Handlers for Linkage
        private void CbVoltageClassDev_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateVoltageDeviationLinkage();
        }

        private void CbVoltageLevelHV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHarmonicVoltageLinkage();
        }

        private void CbVoltageLevelHC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHarmonicCurrentLinkage();
        }

        private void CbVoltageLevelFlicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFlickerLinkage();
        }

        /// <summary>
        /// Snaps the nominal voltage to the range of the selected class: index 0 always becomes
        /// 0.22, index 1 is capped at 20, and index 2 is raised to at least 35. For example "25"
        /// under index 2 becomes "35", and "12" under index 1 stays.
        /// </summary>
        private void TxtNominalVoltageDev_LostFocus(object sender, RoutedEventArgs e)
        {
            if (CbVoltageClassDev == null || TxtNominalVoltageDev == null) return;
            if (double.TryParse(TxtNominalVoltageDev.Text, out double val))
            {
                // With no class selected (index -1) a parsed value is left as typed.
                if (CbVoltageClassDev.SelectedIndex == 0)
                {
                    TxtNominalVoltageDev.Text = "0.22";
                }
                else if (CbVoltageClassDev.SelectedIndex == 1)
                {
                    if (val > 20) TxtNominalVoltageDev.Text = "20";
                }
                else if (CbVoltageClassDev.SelectedIndex == 2)
                {
                    if (val < 35) TxtNominalVoltageDev.Text = "35";
                }
            }
            else
            {
                // Text that does not parse is replaced by the class default, so an empty field
                // under index 1 becomes "20".
                if (CbVoltageClassDev.SelectedIndex == 0) TxtNominalVoltageDev.Text = "0.22";
                else if (CbVoltageClassDev.SelectedIndex == 1) TxtNominalVoltageDev.Text = "20";
                else if (CbVoltageClassDev.SelectedIndex == 2) TxtNominalVoltageDev.Text = "35";
            }
        }

        // Helper for parsing sheets
        private bool IsSheetSelected(string sheetName)
        {
            // With no sheets, every group is treated as unselected, so nothing is shown, restored,
            // saved or validated.
            if (SelectedSheets == null || SelectedSheets.Count == 0) return false;
            return SelectedSheets.Contains(sheetName);
        }

        /// <summary>
        /// Sets the fields that no combo box drives, writing each default into both Text and Tag so
        /// the reset buttons can restore it, and puts the compare mode back to index 1.
        /// </summary>
        private void InitializeData()
        {
            if (this.TxtFrequencyStandard != null)
            {
                this.TxtFrequencyStandard.Text = "0.2";
                this.TxtFrequencyStandard.Tag = "0.2";
            }

            if (this.TxtNominalFrequency != null)
            {
                this.TxtNominalFrequency.Text = "50";
                this.TxtNominalFrequency.Tag = "50";
            }

            if (this.TxtVoltageUnbalance1 != null)
            {
                this.TxtVoltageUnbalance1.Text = "2";
                this.TxtVoltageUnbalance1.Tag = "2";
            }

            if (this.TxtVoltageUnbalance2 != null)
            {
                this.TxtVoltageUnbalance2.Text = "5";
                this.TxtVoltageUnbalance2.Tag = "5";
            }

            if (this.TxtVoltageUnbalance3 != null)
            {
                this.TxtVoltageUnbalance3.Text = "72";
                this.TxtVoltageUnbalance3.Tag = "72";
            }

            if (this.CbCompareMode != null) this.CbCompareMode.SelectedIndex = 1; // 约定值
        }

        /// <summary>
        /// Maps the voltage class index to the nominal voltage and the upper and lower limits, and
        /// overwrites both the fields and their Tags.
        /// </summary>
        private void UpdateVoltageDeviationLinkage()
        {
            // Skipped until the constructor clears isInitializing, and whenever any of the four
            // controls is missing.
            if (isInitializing || CbVoltageClassDev == null || TxtNominalVoltageDev == null || TxtVoltageDevUpper == null || TxtVoltageDevLower == null) return;

            int idx = CbVoltageClassDev.SelectedIndex;
            // These starting values also cover index -1 when nothing is selected, which gives the
            // same result as index 1.
            string nominalVal = "20", upperVal = "7", lowerVal = "-7";

            if (idx == 0)
            {
                nominalVal = "0.22"; upperVal = "7"; lowerVal = "-10";
            }
            else if (idx == 1)
            {
                nominalVal = "20"; upperVal = "7"; lowerVal = "-7";
            }
            else if (idx == 2)
            {
                nominalVal = "35"; upperVal = "10"; lowerVal = "-10";
            }

            // Tag is written before Text so the reset default and the shown value always match
            // after a linkage.
            TxtNominalVoltageDev.Tag = nominalVal;
            TxtNominalVoltageDev.Text = nominalVal;

            TxtVoltageDevUpper.Tag = upperVal;
            TxtVoltageDevUpper.Text = upperVal;

            TxtVoltageDevLower.Tag = lowerVal;
            TxtVoltageDevLower.Text = lowerVal;
        }

        /// <summary>
        /// Picks the THD, odd and even harmonic voltage limits from the selected level. For example
        /// "35" or "66" give 3.0, 2.4 and 1.2, and "0.38" gives 5.0, 4.0 and 2.0.
        /// </summary>
        private void UpdateHarmonicVoltageLinkage()
        {
            if (isInitializing || CbVoltageLevelHV == null || TxtTHDStandard == null) return;

            // A missing selection or unparsable text is treated as 10 kV.
            double voltage = double.TryParse(CbVoltageLevelHV.SelectedItem?.ToString() ?? "10", out double v) ? v : 10;

            // This starting set is kept for any level that none of the branches below matches.
            double[] hvLimits = { 4.0, 3.2, 1.6 };
            if (voltage <= 0.38)
            {
                hvLimits = new double[] { 5.0, 4.0, 2.0 };
            }
            else if (voltage == 6 || voltage == 10)
            {
                hvLimits = new double[] { 4.0, 3.2, 1.6 };
            }
            else if (voltage == 35 || voltage == 66)
            {
                hvLimits = new double[] { 3.0, 2.4, 1.2 };
            }
            else if (voltage >= 110)
            {
                hvLimits = new double[] { 2.0, 1.6, 0.8 };
            }

            TxtTHDStandard.Tag = hvLimits[0].ToString();
            TxtTHDStandard.Text = hvLimits[0].ToString();

            TxtOddHarmonic.Tag = hvLimits[1].ToString();
            TxtOddHarmonic.Text = hvLimits[1].ToString();

            TxtEvenHarmonic.Tag = hvLimits[2].ToString();
            TxtEvenHarmonic.Text = hvLimits[2].ToString();
        }

        /// <summary>
        /// Picks the capacity from the selected voltage level, then loads the 24 reference currents
        /// for that voltage and capacity pair into each row's Value and Tag. For example "35"
        /// selects capacity "250" and the 35 kV table, whose first entry, order 2, is 15.0.
        /// </summary>
        private void UpdateHarmonicCurrentLinkage()
        {
            // Also returns early while isInitializing is set, including the short window raised
            // just below.
            if (isInitializing || CbVoltageLevelHC == null || CbShortCircuitCapacityHC == null || HarmonicCurrentItemsControl == null) return;

            double voltage = double.TryParse(CbVoltageLevelHC.SelectedItem?.ToString() ?? "10", out double vHC) ? vHC : 10;

            // Raised while the capacity combo is changed so that any linkage reached from that
            // selection change returns at once instead of running inside this one.
            isInitializing = true;

            string targetCapacity = "100";
            if (voltage <= 0.38)
            {
                targetCapacity = "10";
            }
            else if (voltage == 6 || voltage == 10)
            {
                targetCapacity = "100";
            }
            else if (voltage == 35)
            {
                targetCapacity = "250";
            }
            else if (voltage == 66)
            {
                targetCapacity = "500";
            }
            else if (voltage >= 110)
            {
                targetCapacity = "750";
            }

            if (CbShortCircuitCapacityHC.Items.Contains(targetCapacity))
            {
                CbShortCircuitCapacityHC.SelectedItem = targetCapacity;
            }

            // Cleared again before the tables are loaded; with the flag still set, later combo
            // changes would stop updating the linked fields.
            isInitializing = false;

            // Read back from the combo rather than using targetCapacity, so if the target was not
            // in the list, the capacity that is actually selected drives the lookup.
            double capacity = double.TryParse(CbShortCircuitCapacityHC.SelectedItem?.ToString() ?? "100", out double vCap) ? vCap : 100;

            double[] refHC = GetReferenceHarmonicCurrents(voltage, capacity);

            // Fills rows only up to the table length; every table returned has 24 entries, so all
            // rows are overwritten.
            for (int i = 0; i < 24; i++)
            {
                if (i < refHC.Length)
                {
                    string val = refHC[i].ToString();
                    this.HarmonicCurrentItems[i].Tag = val;
                    this.HarmonicCurrentItems[i].Value = val;
                }
            }
        }

        /// <summary>
        /// Matches the voltage and capacity pair exactly; each voltage level in the list is paired
        /// by the linkage with the one capacity its table expects. Values are in harmonic order
        /// from 2 to 25.
        /// </summary>
        private double[] GetReferenceHarmonicCurrents(double voltage, double capacity)
        {
            if (voltage <= 0.38 && capacity == 10)
            {
                return new double[] { 78.0, 62.0, 39.0, 62.0, 26.0, 44.0, 19.0, 21.0, 16.0, 28.0, 13.0, 24.0, 11.0, 12.0, 9.7, 18.0, 8.6, 16.0, 7.8, 8.9, 7.1, 14.0, 6.5, 12.0 };
            }
            else if (voltage == 6 && capacity == 100)
            {
                return new double[] { 43.0, 34.0, 21.0, 34.0, 14.0, 24.0, 11.0, 11.0, 8.5, 16.0, 7.1, 13.0, 6.1, 6.8, 5.3, 10.0, 4.7, 9.0, 4.3, 4.9, 3.9, 7.4, 3.6, 6.8 };
            }
            else if (voltage == 10 && capacity == 100)
            {
                return new double[] { 26.0, 20.0, 13.0, 20.0, 8.5, 15.0, 6.4, 6.8, 5.1, 9.3, 4.3, 7.9, 3.7, 4.1, 3.2, 6.0, 2.8, 5.4, 2.6, 2.9, 2.3, 4.5, 2.1, 4.1 };
            }
            else if (voltage == 35 && capacity == 250)
            {
                return new double[] { 15.0, 12.0, 7.7, 12.0, 5.1, 8.8, 3.8, 4.1, 3.1, 5.6, 2.6, 4.7, 2.2, 2.5, 1.9, 3.6, 1.7, 3.2, 1.5, 1.8, 1.4, 2.7, 1.3, 2.5 };
            }
            else if (voltage == 66 && capacity == 500)
            {
                return new double[] { 16.0, 13.0, 8.1, 13.0, 5.4, 9.3, 4.1, 4.3, 3.3, 5.9, 2.7, 5.0, 2.3, 2.6, 2.0, 3.8, 1.8, 3.4, 1.6, 1.9, 1.5, 2.8, 1.4, 2.6 };
            }
            else if (voltage >= 110 && capacity == 750)
            {
                return new double[] { 12.0, 9.6, 6.0, 9.6, 4.0, 6.8, 3.0, 3.2, 2.4, 4.3, 2.0, 3.7, 1.7, 1.9, 1.5, 2.8, 1.3, 2.5, 1.2, 1.4, 1.1, 2.1, 1.0, 1.9 };
            }
            // Any other pair, such as 10 kV with capacity 250, gets 24 zeros, which then appear in
            // the rows as "0".
            return new double[24];
        }

        /// <summary>
        /// Index 1 of the level combo gives 0.8, and any other index, including -1 when nothing is
        /// selected, gives 1.0.
        /// </summary>
        private void UpdateFlickerLinkage()
        {
            if (isInitializing || CbVoltageLevelFlicker == null || TxtFlickerStandard == null) return;

            string val = CbVoltageLevelFlicker.SelectedIndex == 1 ? "0.8" : "1.0";
            TxtFlickerStandard.Tag = val;
            TxtFlickerStandard.Text = val;
        }

        // Validations
        private void BindLoseFocusEvent(DependencyObject parent)
        {
        }

        /// <summary>
        /// Checks only that every field of each selected group parses as a double; ranges and combo
        /// selections are not checked here.
        /// </summary>
        private bool ValidateInputs()
        {
            double val;
            if (IsSheetSelected("供电电压偏差"))
            {
                if (TxtNominalVoltageDev == null || !double.TryParse(TxtNominalVoltageDev.Text, out val)) return false;
                if (TxtVoltageDevUpper == null || !double.TryParse(TxtVoltageDevUpper.Text, out val)) return false;
                if (TxtVoltageDevLower == null || !double.TryParse(TxtVoltageDevLower.Text, out val)) return false;
            }

            if (IsSheetSelected("频率偏差"))
            {
                if (TxtFrequencyStandard == null || !double.TryParse(TxtFrequencyStandard.Text, out val)) return false;
                if (TxtNominalFrequency == null || !double.TryParse(TxtNominalFrequency.Text, out val)) return false;
            }

            if (IsSheetSelected("电压不平衡度"))
            {
                if (TxtVoltageUnbalance1 == null || !double.TryParse(TxtVoltageUnbalance1.Text, out val)) return false;
                if (TxtVoltageUnbalance2 == null || !double.TryParse(TxtVoltageUnbalance2.Text, out val)) return false;
                if (TxtVoltageUnbalance3 == null || !double.TryParse(TxtVoltageUnbalance3.Text, out val)) return false;
            }

            if (IsSheetSelected("谐波电压"))
            {
                if (TxtTHDStandard == null || !double.TryParse(TxtTHDStandard.Text, out val)) return false;
                if (TxtOddHarmonic == null || !double.TryParse(TxtOddHarmonic.Text, out val)) return false;
                if (TxtEvenHarmonic == null || !double.TryParse(TxtEvenHarmonic.Text, out val)) return false;
            }

            if (IsSheetSelected("谐波电流"))
            {
                if (HarmonicCurrentItems == null) return false;
                foreach (var item in HarmonicCurrentItems)
                {
                    // Any empty or non-numeric row fails the whole check, so SaveResult never
                    // runs.
                    if (!double.TryParse(item.Value, out val)) return false;
                }
            }

            if (IsSheetSelected("闪变"))
            {
                if (TxtFlickerStandard == null || !double.TryParse(TxtFlickerStandard.Text, out val)) return false;
            }

            return true;
        }
    }
}
