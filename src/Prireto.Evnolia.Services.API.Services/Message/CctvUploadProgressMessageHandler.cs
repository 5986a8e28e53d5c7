using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.MQTT.Messages;
using SlimMessageBus;

namespace Prireto.Evnolia.Services.API.Services.Message;

/// <summary>
/// The progress of a CCTV upload that a vehicle reports (its "cctv_upload" messages, put on the message bus by the queue
/// worker). Once the vehicle lists the files of a stored request, each as [file name, size], they are copied from the
/// vehicle over SCP into the request's target directory, and the copy's progress is logged.
/// </summary>
public class CctvUploadProgressMessageHandler : IConsumer<MqttStatusCctvUploadProgressEvent>
{
    private readonly IRecordingServices _recordingServices;
    private readonly ICctvUploadRequestDataServices _cctvUploadRequestDataServices;
    private readonly ILogger<CctvUploadProgressMessageHandler> _logger;

    public CctvUploadProgressMessageHandler(IRecordingServices recordingServices,
        ICctvUploadRequestDataServices cctvUploadRequestDataServices,
        ILoggerFactory loggerFactory)
    {
        _recordingServices = recordingServices;
        _cctvUploadRequestDataServices = cctvUploadRequestDataServices;
        _logger = loggerFactory.CreateLogger<CctvUploadProgressMessageHandler>();
    }

    public async Task OnHandle(MqttStatusCctvUploadProgressEvent message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("CCTV upload [{requestId}] of vehicle [{vehicleId}]: status [{status}], progress [{progress}], [{count}] files",
            message.RequestId, message.VehicleId, message.Status, message.Progress, message.UploadFiles.Count);
        if (message.UploadFiles.Count == 0)
        {
            return;
        }

        var requestResponse = await _cctvUploadRequestDataServices.GetByRequestIdAsync(message.RequestId);
        var request = requestResponse.Value;
        if (request is null)
        {
            _logger.LogWarning("CCTV upload [{requestId}] of vehicle [{vehicleId}] is no stored request [{message}]",
                message.RequestId, message.VehicleId, requestResponse.Message);
            return;
        }

        request.FileList = message.UploadFiles
            .Where(file => file.Count >= 2)
            .ToDictionary(file => file[0]?.ToString() ?? string.Empty, file => long.TryParse(file[1]?.ToString(), out var size) ? size : 0);
        var progress = new Progress<int>(copied => _logger.LogInformation("CCTV upload [{requestId}]: [{copied}] of [{total}] files copied",
            request.RequestId, copied, request.FileList.Count));

        var uploadResponse = await _recordingServices.UploadRecordingsAsync(request, progress);
        if (!uploadResponse.IsSuccess)
        {
            _logger.LogError("CCTV upload [{requestId}] failed: [{message}]", request.RequestId, uploadResponse.Message);
        }
    }
}
