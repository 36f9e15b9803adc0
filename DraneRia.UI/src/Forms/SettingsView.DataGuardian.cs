using System.Windows.Forms;
using DraneRia.Core.Models;

namespace DraneRia.UI.Forms
{
    public sealed partial class SettingsView
    {
        /// <summary>
        /// Shows the stored Data Guardian settings (defaults where none is stored); the controls
        /// are read-only for a user who may not change Settings. Runs while _isLoadingSettings is
        /// set, so nothing is saved back.
        /// </summary>
        private void LoadDataGuardianSettings()
        {
            DataGuardianSettings settings = DataGuardianSettings.Load(_appSettingsRepository.Get);
            _dataGuardianEnabledCheckBox.Checked = settings.Enabled;
            _signBackupsCheckBox.Checked = settings.SignBackups;
            _entropyThresholdNumeric.Value = ClampTo(_entropyThresholdNumeric, (decimal)settings.EntropyThreshold);
            _extensionBurstThresholdNumeric.Value = ClampTo(_extensionBurstThresholdNumeric, settings.ExtensionBurstThreshold);
            _massModificationThresholdNumeric.Value = ClampTo(_massModificationThresholdNumeric, settings.MassModificationThreshold);
            _honeypotFileCountNumeric.Value = ClampTo(_honeypotFileCountNumeric, settings.HoneypotFileCount);
            _recoveryTestFrequencyCombo.SelectedItem = settings.RecoveryTestFrequency;
            _rpoThresholdNumeric.Value = ClampTo(_rpoThresholdNumeric, settings.RpoThresholdHours);

            foreach (Control control in new Control[]
            {
                _dataGuardianEnabledCheckBox, _signBackupsCheckBox, _entropyThresholdNumeric, _extensionBurstThresholdNumeric,
                _massModificationThresholdNumeric, _honeypotFileCountNumeric, _recoveryTestFrequencyCombo, _rpoThresholdNumeric
            })
            {
                control.Enabled = CanEditSettings;
            }
            _dataGuardianReadOnlyNote.Visible = !CanEditSettings;
        }
    }
}
