/*
 * Holds the editable name and numeric ID for one Crestron device, and validates them for binding.
 * Each setter that changes a value raises its own notification and then the shared validation
 * notifications. Bindings on the error and validity members then re-read ErrorMessage.
 * ErrorMessage checks the name, then the parsed ID, then collisions with OtherDeviceIds, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace midaLio
{
    public sealed class CrestronDeviceSettings : ObservableBase
    {
        private string _friendlyName;
        private string _crestronDeviceIdText;
        private IReadOnlyCollection<ushort> _otherDeviceIds = Array.Empty<ushort>();

        public string FriendlyName
        {
            get => _friendlyName;
            set
            {
                // The equality guard skips all notifications when the same text is assigned again.
                if (_friendlyName != value)
                {
                    _friendlyName = value;
                    RaisePropertyChanged(StringDecoder.Decode(""));
                    RaiseValidationChanged();
                }
            }
        }

        public string CrestronDeviceIdText
        {
            get => _crestronDeviceIdText;
            set
            {
                if (_crestronDeviceIdText != value)
                {
                    _crestronDeviceIdText = value;
                    RaisePropertyChanged(StringDecoder.Decode(""));
                    RaiseValidationChanged();
                }
            }
        }

        /// <summary>
        /// Device IDs already used by other devices; the entered ID must not be one of them.
        /// </summary>
        public IReadOnlyCollection<ushort> OtherDeviceIds
        {
            get => _otherDeviceIds;
            set
            {
                // Null becomes an empty collection so ErrorMessage can call Contains directly;
                // this setter raises validation notifications on every assignment, even an
                // identical one.
                _otherDeviceIds = value ?? Array.Empty<ushort>();
                RaiseValidationChanged();
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (string.IsNullOrWhiteSpace(FriendlyName))
                    return StringDecoder.Decode("");

                // The first failing check wins: with a blank name and ID text "abc", only the name
                // message is returned.
                if (!TryParseDeviceId(out ushort deviceId))
                    return StringDecoder.Decode("");

                if (OtherDeviceIds.Contains(deviceId))
                    return StringDecoder.Decode("");

                return string.Empty;
            }
        }

        /// <summary>
        /// Each read rebuilds ErrorMessage from the current values; nothing is cached.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public bool IsValid => !HasError;

        public bool TryParseDeviceId(out ushort deviceId)
        {
            // Null, "0", "-1" and "70000" all fail, since ushort parsing rejects null, negatives
            // and values above 65535 and the extra test rules out zero; "12" yields 12.
            return ushort.TryParse(CrestronDeviceIdText, out deviceId) && deviceId > 0;
        }

        private void RaiseValidationChanged()
        {
            // These three notifications cover the derived validation members.
            RaisePropertyChanged(StringDecoder.Decode(""));
            RaisePropertyChanged(StringDecoder.Decode("4oJnHwi7r/I="));
            RaisePropertyChanged(StringDecoder.Decode("45BCOxagpA=="));
        }
    }
}
