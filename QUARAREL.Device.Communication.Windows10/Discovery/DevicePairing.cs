/*
 * Makes sure a Bluetooth device is paired with Windows, or unpaired from it, and reports the
 * outcome as a PairingResult instead of throwing. EnsurePairedBeforeServiceDiscoveryAsync stops
 * early when the LE device already shows up among paired devices or its advertised name is not
 * listed for either protocol in Resources. Otherwise it hands the hex address to PairDeviceAsync,
 * which looks the device up again and runs a custom pairing through PairDevice. PIN prompts go
 * through the caller's getBtlePinFunc callback. UnpairAsync retries the Windows unpair call a few
 * times with a pause between tries.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Common.Responses;
using QUARAREL.Device.Communication.Connection;

namespace QUARAREL.Device.Communication.Windows10.Discovery
{
    public static class DevicePairing
    {
        /// <summary>
        /// Property key requested from FindAllAsync in IsKnownPairedDeviceAsync and read back from
        /// each result, so a paired device can be matched by address as well as by its Id.
        /// </summary>
        private const string AepDeviceAddress = "System.Devices.Aep.DeviceAddress";

        /// <summary>
        /// Its int value, 1, is the classic connection type that DeviceConnector pairs with.
        /// </summary>
        public const DevicePairingProtectionLevel ProtectionLevel = DevicePairingProtectionLevel.None;

        public static async Task<PairingResult> EnsurePairedBeforeServiceDiscoveryAsync(
            BluetoothLEDevice bluetoothLeDevice,
            Func<PinCommand, string> getBtlePinFunc)
        {
            // The "X" format gives upper-case hex with no separators. For example, 0xA1B2C3D4E5F6
            // becomes "A1B2C3D4E5F6", which PairDeviceAsync parses back with HexNumber.
            string addressString = bluetoothLeDevice.BluetoothAddress.ToString("X");

            // A device Windows already lists as paired, matched by Id or by address, needs no new
            // pairing.
            if (await IsKnownPairedDeviceAsync(bluetoothLeDevice.DeviceInformation.Id, addressString))
            {
                return new PairingResult
                {
                    Success = true
                };
            }

            // Only devices whose name belongs to one of the two protocols are paired before
            // service discovery; every other device reports success without pairing.
            if (!RequiresPreServicePairing(bluetoothLeDevice))
            {
                return new PairingResult
                {
                    Success = true
                };
            }

            // Pairing goes by address and not by the BluetoothLEDevice in hand, so PairDeviceAsync
            // fetches a fresh device object from that address.
            return await PairDeviceAsync(
                addressString,
                ConnectorInformation.CONNECTION_KIND_BT_LE,
                getBtlePinFunc);
        }

        /// <summary>
        /// Matches single flags only. A combined value such as ProvidePin | ConfirmPinMatch, or
        /// None, falls to default and yields null.
        /// </summary>
        public static string WinDevicePairingKindToSchemaPairKind(DevicePairingKinds pairingKind)
        {
            switch (pairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    {
                        return "ConfirmOnly";

                    }
                case DevicePairingKinds.DisplayPin:
                    {
                        return "DisplayPin";

                    }
                case DevicePairingKinds.ProvidePin:
                    {
                        return "ProvidePin";

                    }
                case DevicePairingKinds.ConfirmPinMatch:
                    {
                        return "ConfirmPinMatch";

                    }
                default:
                    {
                        break;
                    }
            }
            return null;
        }

        public static async Task<PairingResult> PairDeviceAsync(string addressString, int connectionType,
            Func<PinCommand, string> getBtlePinFunc)
        {
            // The address must be bare hex such as "A1B2C3D4E5F6"; separators like ':' make the
            // parse fail and return ErrorCode 1.
            if (!ulong.TryParse(addressString, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out ulong uiAddress))
            {
                return new PairingResult
                {
                    Success = false,
                    ErrorMessage = "Could not parse address [" + addressString + "]",
                    ErrorCode = 1
                };
            }
            switch (connectionType)
            {
                case ConnectorInformation.CONNECTION_KIND_BT_LE: // btle
                    {
                        // The result is null if no device answers at this address, and PairDevice
                        // turns that into a null pairing result.
                        BluetoothLEDevice btledevice = await BluetoothLEDevice.FromBluetoothAddressAsync(uiAddress);
                        // Re-formatting the parsed value drops leading zeros, so "00A1" becomes
                        // "A1". The DeviceID passed to the callback is this form, not the caller's
                        // original string.
                        String address = uiAddress.ToString("X");

                        // Only ProvidePin and ConfirmPinMatch are offered to Windows, but the
                        // handler also answers DisplayPin and ConfirmOnly requests if they arrive.
                        var result = await PairDevice(
                            btledevice?.DeviceInformation,
                            DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch,
                            async (pairing, pairingRequest) =>
                            {

                                // Each branch that accepts lets pairing continue. A branch that
                                // returns without Accept leaves the request unanswered, and
                                // PairAsync then finishes with a non-success status.
                                switch (pairingRequest.PairingKind)
                                {
                                    case DevicePairingKinds.DisplayPin:
                                        {

                                            // The callback is called so it can show the PIN
                                            // Windows produced. Its return value is not used, and
                                            // the request is accepted either way.
                                            string pin = getBtlePinFunc.Invoke(new PinCommand
                                            {
                                                CommandName = "pin",
                                                DeviceID = address,
                                                PairingKind = DevicePairing.WinDevicePairingKindToSchemaPairKind(DevicePairingKinds.DisplayPin),
                                                Pin = pairingRequest.Pin
                                            });

                                            pairingRequest.Accept();
                                            break;
                                        }
                                    case DevicePairingKinds.ConfirmPinMatch:
                                        {

                                            string pin = getBtlePinFunc.Invoke(new PinCommand
                                            {
                                                CommandName = "pin",
                                                DeviceID = address,
                                                PairingKind = DevicePairing.WinDevicePairingKindToSchemaPairKind(DevicePairingKinds.ConfirmPinMatch),
                                                Pin = pairingRequest.Pin
                                            });

                                            // Acceptance needs the callback to return exactly the
                                            // PIN Windows shows, compared case-sensitively. Any
                                            // other answer, including null, leaves the request
                                            // unaccepted.
                                            if (string.Equals(pin, pairingRequest.Pin, StringComparison.Ordinal))
                                            {
                                                pairingRequest.Accept();
                                            }
                                            else
                                            {
                                                Console.WriteLine("PIN confirmation did not match. Pairing request not accepted.");
                                            }
                                            break;
                                        }
                                    case DevicePairingKinds.ProvidePin:
                                        {
                                            Console.WriteLine("Provide Pin.");

                                            // No PIN exists yet on this path, so Pin is null and
                                            // the string the callback returns is passed straight
                                            // to Accept.
                                            string pin = getBtlePinFunc(new PinCommand
                                            {
                                                CommandName = "pin",
                                                DeviceID = address,
                                                PairingKind = DevicePairing.WinDevicePairingKindToSchemaPairKind(DevicePairingKinds.ProvidePin),
                                                Pin = null
                                            });

                                            pairingRequest.Accept(pin);
                                            return;
                                        }
                                    case DevicePairingKinds.ConfirmOnly:
                                        {
                                            Console.WriteLine("Confirm Only.");
                                            pairingRequest.Accept();
                                            return;
                                        }
                                    default:
                                        {
                                            // The request is logged but never accepted, so the
                                            // pairing attempt cannot complete through this
                                            // handler.
                                            Console.WriteLine($"Unknown pairing kind: {pairingRequest.PairingKind}. Pairing cannot continue.");
                                            return;
                                        }
                                }
                            });

                        // AlreadyPaired counts as success. A null result means the device was not
                        // found or PairDevice caught an exception.
                        if (result != null
                            && (result.Status == DevicePairingResultStatus.Paired
                                || result.Status == DevicePairingResultStatus.AlreadyPaired))
                        {
                            return new PairingResult
                            {
                                Success = true
                            };
                        }

                        return new PairingResult
                        {
                            Success = false,
                            ErrorCode = 1,
                            ErrorMessage = "Could not pair the device. Try pairing from settings."
                        };
                    }

                case ConnectorInformation.CONNECTION_KIND_BT_CLASSIC: // classic
                    {
                        // Classic devices are looked up through BluetoothDevice rather than
                        // BluetoothLEDevice, and no callback is involved on this path.
                        BluetoothDevice btdevice = await BluetoothDevice.FromBluetoothAddressAsync(uiAddress);

                        var result = await PairDevice(
                            btdevice?.DeviceInformation,
                            DevicePairingKinds.ProvidePin,
                            (pairing, eventArgs) =>
                            {
                                // Every classic PIN request is answered with the same fixed PIN,
                                // without asking the caller.
                                eventArgs.Accept("0000");
                            });

                        if (result != null
                            && (result.Status == DevicePairingResultStatus.Paired
                                || result.Status == DevicePairingResultStatus.AlreadyPaired))
                        {
                            return new PairingResult
                            {
                                Success = true
                            };
                        }

                        // The status is added to the message when a result exists. When the device
                        // was missing or PairAsync threw, result is null and the parentheses stay
                        // empty.
                        return new PairingResult
                        {
                            Success = false,
                            ErrorCode = 1,
                            ErrorMessage = $"Could not pair the device. Try pairing from settings({result?.Status})"
                        };
                    }

                default:
                    {
                        return new PairingResult
                        {
                            Success = false,
                            ErrorCode = 2,
                            ErrorMessage = "Unknown connection type. Cannot pair."
                        };
                    }
            }
        }

        /// <summary>
        /// ErrorCode 1 means a bad address, a device not found or a failed unpair, and 2 means an
        /// unsupported connection type, the same codes PairDeviceAsync uses.
        /// </summary>
        public static async Task<PairingResult> UnpairAsync(string addressString, int connectionType)
        {
            // Address parsing matches PairDeviceAsync, so the same bare hex string works for both
            // pairing and unpairing.
            if (!ulong.TryParse(addressString,
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out ulong uiAddress))
            {
                return new PairingResult
                {
                    Success = false,
                    ErrorMessage = $"Could not parse address [{addressString}]",
                    ErrorCode = 1
                };
            }

            DeviceInformation deviceInformation;

            // Only the DeviceInformation is kept from the device object, because unpairing goes
            // through its Pairing property for both kinds.
            switch (connectionType)
            {
                case ConnectorInformation.CONNECTION_KIND_BT_CLASSIC: // classic
                    {
                        var bluetoothDevice = await BluetoothDevice.FromBluetoothAddressAsync(uiAddress);
                        deviceInformation = bluetoothDevice?.DeviceInformation;
                        break;
                    }

                case ConnectorInformation.CONNECTION_KIND_BT_LE: // btle
                    {
                        var bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(uiAddress);
                        deviceInformation = bluetoothLeDevice?.DeviceInformation;
                        break;
                    }

                default:
                    {
                        return new PairingResult
                        {
                            Success = false,
                            ErrorCode = 2,
                            ErrorMessage = "Unsupported connection type. Cannot pair."
                        };
                    }
            }

            // Reached when FromBluetoothAddressAsync found no device, or found one without
            // DeviceInformation.
            if (deviceInformation == null)
            {
                return new PairingResult
                {
                    Success = false,
                    ErrorMessage = $"Could not find bluetooth device [{addressString}]",
                    ErrorCode = 1
                };
            }

            // Unpairing a device that is not paired counts as success, so callers can call this
            // more than once.
            if (!deviceInformation.Pairing.IsPaired)
            {
                return new PairingResult
                {
                    Success = true
                };
            }

            // At most five tries are made, 2000 ms apart.
            const int maxAttempts = 5;
            const int delayMilliseconds = 2000;

            DeviceUnpairingResult lastResult = null;

            // lastResult keeps the latest status so the final error message can report why the
            // last try failed.
            for (uint attempt = 0; attempt < maxAttempts; attempt++)
            {
                var unpairingResult = await deviceInformation.Pairing.UnpairAsync();
                lastResult = unpairingResult;

                if (unpairingResult.Status == DeviceUnpairingResultStatus.Unpaired)
                {
                    return new PairingResult
                    {
                        Success = true
                    };
                }

                // The pause also follows the fifth failed try, so a complete failure spends 5 ×
                // 2000 ms = 10 s in delays before returning.
                await Task.Delay(delayMilliseconds);
            }

            return new PairingResult
            {
                Success = false,
                ErrorCode = 1,
                ErrorMessage = $"Could not unpair:{lastResult?.Status}"
            };
        }


        /// <summary>
        /// Runs a custom pairing for the given kinds and requires encryption with authentication.
        /// It returns null instead of throwing, and for a device that was not found.
        /// </summary>
        private static async Task<DevicePairingResult> PairDevice(
            DeviceInformation device,
            DevicePairingKinds acceptedPairingKinds,
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onPairRequestHandler)
        {
            // A missing device returns null here, the same value as a thrown exception, so callers
            // cannot tell the two apart.
            if (device == null)
                return null;

            // The handler must be attached before PairAsync starts, because Windows raises
            // PairingRequested while that call is running.
            device.Pairing.Custom.PairingRequested += onPairRequestHandler;

            try
            {
                // EncryptionAndAuthentication is always requested here, whatever the public
                // ProtectionLevel constant holds.
                return await device.Pairing.Custom.PairAsync(
                    acceptedPairingKinds,
                    DevicePairingProtectionLevel.EncryptionAndAuthentication);
            }
            catch (Exception)
            {
                // Any exception from PairAsync is swallowed and turned into a null result.
                return null;
            }
            finally
            {
                // Detaching in finally keeps handlers from piling up on the same
                // DeviceInformation. Without it, a later call on that object would also run
                // earlier handlers and answer one request more than once.
                device.Pairing.Custom.PairingRequested -= onPairRequestHandler;
            }
        }

        private static async Task<bool> IsKnownPairedDeviceAsync(
            string deviceInfoId,
            string addressString)
        {
            // Only LE devices already paired are listed, each with its device address property
            // loaded.
            var pairedDevices = await DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                new[] { AepDeviceAddress });

            // Both sides go through NormalizeAddress, so "a1:b2-c3" and "A1B2C3" compare as equal.
            string normalizedTargetAddress = NormalizeAddress(addressString);

            foreach (var deviceInformation in pairedDevices)
            {
                // A match on the DeviceInformation Id alone is enough, and the address is not
                // checked then.
                if (string.Equals(
                        deviceInformation.Id,
                        deviceInfoId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Devices that lack the address property, or whose value is null or blank, are
                // skipped without a match.
                if (deviceInformation.Properties.TryGetValue(AepDeviceAddress, out var addressValue))
                {
                    string address = addressValue?.ToString();

                    if (!string.IsNullOrWhiteSpace(address)
                        && string.Equals(
                            NormalizeAddress(address),
                            normalizedTargetAddress,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // An empty paired-device list also ends here with false.
            return false;
        }

        private static string NormalizeAddress(string address)
        {
            // Null becomes empty. Colons and dashes are removed, the string is trimmed and then
            // upper-cased, so " aa:bb-cc " becomes "AABBCC".
            return (address ?? string.Empty)
                .Replace(":", string.Empty)
                .Replace("-", string.Empty)
                .Trim()
                .ToUpperInvariant();
        }

        private static bool RequiresPreServicePairing(BluetoothLEDevice bluetoothLeDevice)
        {
            // A null device or null name gives null here, and the following check treats that as
            // not requiring pairing.
            var bleDeviceName = bluetoothLeDevice?.Name?.Trim();

            if (string.IsNullOrWhiteSpace(bleDeviceName))
            {
                return false;
            }

            // A device matches when its trimmed name equals a member name from either of the two
            // protocols.
            return MatchesProtocolMember(Resources.ProtocolDccp2, bleDeviceName)
                || MatchesProtocolMember(Resources.ProtocolDccp2Storm, bleDeviceName);
        }

        private static bool MatchesProtocolMember(string protocolName,
                                                  string deviceName)
        {
            // The comparison ignores case, so "Sensor" and "SENSOR" match. It needs the whole name
            // to match, not part of it.
            return Resources
                .GetProtocolMemberNames(protocolName)
                .Any(member =>
                    string.Equals(
                        member,
                        deviceName,
                        StringComparison.OrdinalIgnoreCase));
        }
    }
}
