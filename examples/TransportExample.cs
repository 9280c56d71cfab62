/*
 * Connects to a dive computer at the given address and connection kind, then drives
 * DiveCANTransport over that connection wrapped in DataLinkKeepAlive. It reads the serial number,
 * writes the startup text and reads it back, downloads a 256-byte image to the startup image
 * address and uploads the same length back for comparison, then disconnects. Each step prints its
 * outcome, and the run goes on even after an earlier step fails. Only a failed connect ends it
 * early, with exit code 1.
 */
using System.Text;
using DiveCANNetwork.UDS;
using QUARAREL.Device.Communication.Connection;
using QUARAREL.Device.Communication.DataLink;
using QUARAREL.Device.Communication.Windows10.Connection;

/// <summary>
/// DiveCANTransport over a link that DeviceConnector opens, kept alive by DataLinkKeepAlive.
/// </summary>
public static class TransportExample
{
    private const int DiveComputerAddress = 0x80;

    public static async Task<int> RunAsync(string address, int connectionKind)
    {
        var connect = await new DeviceConnector(request => null).ConnectToDeviceAsync(address, connectionKind);
        Console.WriteLine($"connect: {connect.Success} {connect.ErrorMessage}");
        if (!connect.Success)
            return 1;

        // The using declaration disposes the keep-alive link when RunAsync returns, which comes
        // after the explicit Disconnect below.
        using var link = new DataLinkKeepAlive(connect.DeviceConnection);

        var serial = await DiveCANTransport.SendRDBIAsync(DiveComputerAddress, DiveCANDataIdentifier.SerialNumber, link);
        Console.WriteLine($"serial number: {Text(serial.Response?.DataRecords)} {serial.ErrorMessage}");

        var startupText = Encoding.ASCII.GetBytes("EXAMPLE TEXT");
        var write = await DiveCANTransport.SendWDBIAsync(DiveComputerAddress, DiveCANDataIdentifier.UpdateStartupText, startupText, link);
        Console.WriteLine($"write startup text: {write.Success} {write.ErrorMessage}");
        var readBack = await DiveCANTransport.SendRDBIAsync(DiveComputerAddress, DiveCANDataIdentifier.UpdateStartupText, link);
        Console.WriteLine($"startup text read back: {Text(readBack.Response?.DataRecords)}");

        // Bytes run from 1 to 255 and then wrap: i=0 gives 1, i=254 gives 255 and i=255 gives 1
        // again, so the image holds no zero byte.
        var image = Enumerable.Range(0, 256).Select(i => (byte)(i % 255 + 1)).ToArray();
        var download = await DiveCANTransport.DownloadAsync(DiveComputerAddress, DiveCANTransport.DATA_FORMAT_DEFAULT,
            DiveCANDataIdentifier.STARTUP_IMAGE_ADDRESS, image, link, null);
        Console.WriteLine($"download of {image.Length} bytes: {download.Success} {download.ErrorMessage}");
        // Asks for exactly image.Length bytes from the same address, so SequenceEqual compares two
        // buffers of the same length.
        var upload = await DiveCANTransport.UploadAsync(DiveComputerAddress, DiveCANTransport.DATA_FORMAT_DEFAULT,
            DiveCANDataIdentifier.STARTUP_IMAGE_ADDRESS, (uint)image.Length, link, null);
        Console.WriteLine($"upload: {upload.Success} {upload.Response?.Length} bytes, equal to the downloaded ones: {upload.Response?.SequenceEqual(image)}");

        var disconnect = await link.Disconnect();
        Console.WriteLine($"disconnect: {disconnect.Success} {disconnect.ErrorMessage}");
        return 0;
    }

    /// <summary>
    /// Null data records print as "-", because Encoding.GetString would throw ArgumentNullException
    /// on null.
    /// </summary>
    private static string Text(byte[] bytes) => bytes == null ? "-" : Encoding.ASCII.GetString(bytes);
}
