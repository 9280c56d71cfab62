/*
 * Bridges pin requests from pairing and connecting to the console. GetPin either shows a pin, asks
 * the user to confirm a shown pin, or waits for one. Waiting polls a field that the pin command
 * sets through SubmitPin.
 */
using System;
using Newtonsoft.Json;
using QUARAREL.Device.Communication.Commands;
using QUARAREL.Device.Communication.Discovery;

namespace QUARAREL.Device.CLIConsole;

internal sealed class HumanInterfacePairing
{
	private readonly int _pairingTimeoutSeconds;
	private string? _userProvidedPin;

	public HumanInterfacePairing(int pairingTimeoutSeconds = 60)
	{
		_pairingTimeoutSeconds = pairingTimeoutSeconds;
	}

	public void SubmitPin(string pin)
	{
		_userProvidedPin = pin;
	}

	/// <summary>
	/// A ConfirmPinMatch request returns the pin only if the typed one equals it exactly. Any other
	/// request that already carries a pin is only shown, and answered with null.
	/// </summary>
	public string? GetPin(PinCommand pinRequest)
	{
		if (string.Equals(pinRequest?.PairingKind, "ConfirmPinMatch", StringComparison.OrdinalIgnoreCase))
		{
			Console.WriteLine($"Pairing {pinRequest.PairingKind} for device {pinRequest.DeviceID}. PIN: {pinRequest.Pin}");
			Console.WriteLine("Confirm by entering: pin " + pinRequest.Pin);
			var confirmedPin = WaitForUserProvidedPin();
			if (!string.Equals(confirmedPin, pinRequest.Pin, StringComparison.Ordinal))
			{
				Console.WriteLine("Entered PIN did not match displayed PIN.");
				return null;
			}
			return confirmedPin;
		}

		if (!string.IsNullOrWhiteSpace(pinRequest?.Pin))
		{
			Console.WriteLine($"Pairing {pinRequest.PairingKind} for device {pinRequest.DeviceID}. PIN: {pinRequest.Pin}");
			return null;
		}

		// A pin submitted before the request skips the prompt and is returned on the first poll.
		if (_userProvidedPin == null)
		{
			Console.WriteLine("Use the pin command to complete pairing for device " + pinRequest?.DeviceID + ".");
		}
		return WaitForUserProvidedPin();
	}

	private string? WaitForUserProvidedPin()
	{
		var startTime = DateTime.Now;
		// Checks every 100 ms; with the default 60 seconds that is about 600 checks before null is
		// returned. Taking the pin clears it, so each submitted pin answers one request.
		while (DateTime.Now - startTime < TimeSpan.FromSeconds(_pairingTimeoutSeconds))
		{
			System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(100));
			if (_userProvidedPin != null)
			{
				var providedPin = _userProvidedPin;
				_userProvidedPin = null;
				return providedPin;
			}
		}
		Console.WriteLine("Timeout providing pin. Please try pairing again.");
		return null;
	}
}
