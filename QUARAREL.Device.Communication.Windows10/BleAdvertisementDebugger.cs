using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

public static class BleAdvertisementDebugger
{
  public static string Dump(BluetoothLEAdvertisementReceivedEventArgs adv)
  {
    var sb = new StringBuilder();

    // Local helper that captures sb, so every simple field is written in the same "key: value"
    // form.
    void Line(string key, object value)
    {
      sb.AppendLine($"{key}: {value}");
    }

    // X prints the address as uppercase hex with no leading zeros.
    Line("address", $"0x{adv.BluetoothAddress:X}");
    Line("type", adv.AdvertisementType);
    Line("rssi", adv.RawSignalStrengthInDBm);
    Line("timestamp", adv.Timestamp);

    Line("localName", adv.Advertisement.LocalName);

    var serviceUuids = adv.Advertisement.ServiceUuids.Select(u => u.ToString()).ToList();
    Line("serviceUuids", serviceUuids.Count > 0 ? string.Join(", ", serviceUuids) : "<none>");

    if (adv.Advertisement.ManufacturerData.Count > 0)
    {
      sb.AppendLine("manufacturerData:");
      foreach (var md in adv.Advertisement.ManufacturerData)
      {
        var bytes = ToBytes(md.Data);
        // X4 pads the company id to four hex digits, e.g. 76 prints as 0x004C.
        sb.AppendLine($"  - companyId: 0x{md.CompanyId:X4}");
        sb.AppendLine($"    length: {bytes.Length}");
        sb.AppendLine($"    hex: {ToHex(bytes)}");
        sb.AppendLine($"    utf8: {ToUtf8(bytes)}");
      }
    }
    else
    {
      Line("manufacturerData", "<none>");
    }

    if (adv.Advertisement.DataSections.Count > 0)
    {
      sb.AppendLine("dataSections:");
      foreach (var ds in adv.Advertisement.DataSections)
      {
        var bytes = ToBytes(ds.Data);
        sb.AppendLine($"  - type: 0x{ds.DataType:X2} ({AdTypeName(ds.DataType)})");
        sb.AppendLine($"    length: {bytes.Length}");
        sb.AppendLine($"    hex: {ToHex(bytes)}");
        sb.AppendLine($"    utf8: {ToUtf8(bytes)}");
      }
    }
    else
    {
      Line("dataSections", "<none>");
    }

    return sb.ToString();
  }

  private static byte[] ToBytes(IBuffer buffer)
  {
    // A null buffer becomes an empty array, so the length and hex lines still print.
    return buffer?.ToArray() ?? Array.Empty<byte>();
  }

  private static string ToHex(byte[] bytes)
  {
    // BitConverter gives "0A-FF"; replacing the dashes yields "0A FF".
    return bytes.Length == 0 ? "<empty>" : BitConverter.ToString(bytes).Replace("-", " ");
  }

  private static string ToUtf8(byte[] bytes)
  {
    try
    {
      var s = Encoding.UTF8.GetString(bytes);
      // Empty payloads and text made only of whitespace are also reported as "<non-utf8>".
      return string.IsNullOrWhiteSpace(s) ? "<non-utf8>" : s;
    }
    catch
    {
      return "<non-utf8>";
    }
  }

  private static string AdTypeName(byte type)
  {
    // Any type not listed, such as 0x19, is labelled "Unknown".
    return type switch
    {
      0x01 => "Flags",
      0x02 => "Incomplete 16-bit UUIDs",
      0x03 => "Complete 16-bit UUIDs",
      0x06 => "Incomplete 128-bit UUIDs",
      0x07 => "Complete 128-bit UUIDs",
      0x08 => "Short Local Name",
      0x09 => "Complete Local Name",
      0x0A => "Tx Power",
      0x16 => "Service Data (16-bit)",
      0x20 => "Service Data (32-bit)",
      0x21 => "Service Data (128-bit)",
      0xFF => "Manufacturer Specific",
      _ => "Unknown"
    };
  }
}
