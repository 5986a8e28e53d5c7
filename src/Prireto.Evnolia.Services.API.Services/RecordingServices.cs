/*
 * Lists, counts and copies a vehicle's CCTV recordings and snapshots by running SSH and SCP
 * commands that the network command factory builds against the vehicle's host. The three read
 * methods follow the same path. Each looks up the vehicle, lists a fixed recordings folder over
 * SSH and keeps the .mp4 names. It then parses those names with RawRecordingPattern and groups
 * them per camera. An upload first checks each requested file against a local copy of the expected
 * size, then asks the vehicle through a find command for the raw name of each file still needed,
 * then passes those raw names to an SCP download command along with a progress reporter and
 * FormatToNewName. Every local target path is built from settings, the vehicle number and the VCG,
 * and is checked to stay under its base directory before it is used.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Enums;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Enumerations;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Scp;
using Prireto.Evnolia.Domain.Cctv;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.RegularExpressions;
using static Prireto.Common.Core.Utils.FileHelper;

namespace Prireto.Evnolia.Services.API.Services;

public class RecordingServices : IRecordingServices
{
    private readonly IVehicleServices _vehicleServices;
    private readonly INetworkCommandFactory _networkCommandFactory;
    private readonly VehicleInfoSettings _vehicleInfoSettings;
    private readonly CctvUploadSettings _cctvUploadSettings;
    private readonly OperatorInfoSettings _operatorInfoSettings;
    private readonly ILogger<RecordingServices> _logger;
    /// <summary>
    /// Matches names laid out as 14 digits, then "_busid_", the vehicle id, "_cam", the camera
    /// number and a trailing underscore. Both the grouping code and FormatToNewName read the named
    /// groups.
    /// </summary>
    private const string RawRecordingPattern = @"(?<date>\d{14})_busid_(?<vehicleId>\d+)_cam(?<camNumber>\d+)_";
    /// <summary>
    /// Matches the formatted layout "&lt;id&gt;_cam&lt;n&gt;_&lt;14 digits&gt;". It is unanchored,
    /// so the operator-key prefix that FormatToNewName adds in front is allowed.
    /// </summary>
    private const string FormattedRecordingPattern = @"(?<vehicleId>\d+)_cam(?<camNumber>\d+)_(?<date>\d{14})";

    /// <summary>
    /// Each settings provider is read once here, and the returned objects are kept for the life of
    /// the instance.
    /// </summary>
    public RecordingServices(IVehicleServices vehicleServices,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        ICctvUploadSettingsProvider cctvUploadSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        INetworkCommandFactory networkCommandFactory,
        ILoggerFactory loggerFactory)
    {
        _vehicleServices = vehicleServices;
        _networkCommandFactory = networkCommandFactory;
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
        _cctvUploadSettings = cctvUploadSettingsProvider.Get();
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _logger = loggerFactory.CreateLogger<RecordingServices>();
    }

    public async Task<Response<Recording>> GetRecordingsByVehicleIdAsync(string vehicleId)
    {
        var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
        var getRecordingsResponse = GetRecordings(vehicleId, vehicleResponse);

        // An Info result, such as a vehicle without a number, becomes an Info response with an
        // empty Recording. Every level other than Success and Info becomes an Error that carries
        // the message from GetRecordings.
        return getRecordingsResponse.ResponseLevel switch
        {
            ResponseLevel.Success => Response<Recording>.Success(new Recording
            {
                List = getRecordingsResponse.Value, Type = "recordings"
            },
                "",
                nameof(GetRecordingsByVehicleIdAsync)
            ),
            ResponseLevel.Info => Response<Recording>.Info(new Recording(),
                getRecordingsResponse.Message,
                nameof(GetRecordingsByVehicleIdAsync)
            ),
            _ => Response<Recording>.Error(getRecordingsResponse.Message, nameof(GetRecordingsByVehicleIdAsync)),
        };
    }

    public async Task<Response<IDictionary<string, List<string>>>> GetRecordingsRangeAsync(
        RecordingModel model)
    {
        var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(model.VehicleId);
        var getRecordingsResponse = GetRecordings(model.VehicleId, vehicleResponse);

        // On success the names are filtered to the model's date range, then returned as camera key
        // to ordered file-name list. Info gives an empty dictionary.
        return getRecordingsResponse.ResponseLevel switch
        {
            ResponseLevel.Success => Response<IDictionary<string, List<string>>>.Success(
                ToDictionaryOfList(GroupRecordingsBasedOnCam(getRecordingsResponse.Value, model)),
                "",
                nameof(GetRecordingsRangeAsync)
            ),
            ResponseLevel.Info => Response<IDictionary<string, List<string>>>.Info(
                new Dictionary<string, List<string>>(),
                getRecordingsResponse.Message,
                nameof(GetRecordingsRangeAsync)
            ),
            _ => Response<IDictionary<string, List<string>>>.Error(
                getRecordingsResponse.Message,
                nameof(GetRecordingsRangeAsync)
            ),
        };
    }
    
    public async Task<Response<IDictionary<string, int>>> GetRecordingsCountByVehicleIdAsync(string vehicleId)
    {
        var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
        var getRecordingsResponse = GetRecordings(vehicleId, vehicleResponse);

        // The same grouping as the range query, but with no date filter, and each camera maps to
        // its number of files.
        return getRecordingsResponse.ResponseLevel switch
        {
            ResponseLevel.Success => Response<IDictionary<string, int>>.Success(
                ToDictionaryOfCount(GroupRecordingsBasedOnCam(getRecordingsResponse.Value)),
                "",
                nameof(GetRecordingsCountByVehicleIdAsync)
            ),
            ResponseLevel.Info => Response<IDictionary<string, int>>.Info(new Dictionary<string, int>(),
                getRecordingsResponse.Message,
                nameof(GetRecordingsCountByVehicleIdAsync)
            ),
            _ => Response<IDictionary<string, int>>.Error(
                getRecordingsResponse.Message,
                nameof(GetRecordingsCountByVehicleIdAsync)
            ),
        };
    }

    /// <summary>
    /// The vehicle lookup is the only awaited step. The rest of the upload, including the SCP
    /// transfer, runs synchronously on this call.
    /// </summary>
    public async Task<Response<bool>> UploadRecordingsAsync(CctvUploadRequest request, IProgress<int> progress)
    {
        _logger.LogDebug("UploadRecordingsAsync started");
        var vehicleId = request.VehicleId;
        var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
        var uploadResponse = DoUploadMissingRecordings(vehicleResponse, request, progress);
        return uploadResponse;
    }

    /// <summary>
    /// Reports how many requested files already exist locally with the exact expected size. The
    /// vehicle is not contacted.
    /// </summary>
    public async Task<Response<int>> CountUploadedRecordingsAsync(CctvUploadRequest request)
    {
        var vehicleId = request.VehicleId;
        var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<int>.Error(vehicleResponse.Message, nameof(CountUploadedRecordingsAsync));
        }

        var vehicle = vehicleResponse.Value;

        // Uses IsNullOrEmpty, while GetRecordings and DoUploadMissingRecordings use
        // IsNullOrWhiteSpace. A number made only of spaces therefore goes on to the path checks
        // here.
        if (string.IsNullOrEmpty(vehicle.VehicleNo))
        {
            return Response<int>.Info(0, $"Vehicle {request.VehicleId} not found", nameof(CountUploadedRecordingsAsync));
        }

        try
        {
            // If the target directory or a file key would resolve outside the configured base,
            // EnsureWithinDirectory throws ArgumentException. The catch below turns that into an
            // Error response.
            var targetDir = BuildRecordingsTargetDirectory(vehicle.VehicleNo, request.UploadType, request.PrimaryVcg).EnsureTrailingDelimiter();
            // file.Key is the file name relative to the target directory and file.Value is its
            // expected byte length. A file counts only when it exists and its length matches
            // exactly.
            var uploadedCount = request.FileList.Count(file => !IsFileNeedReDownload(EnsureWithinDirectory(targetDir, targetDir + file.Key), file.Value));
            _logger.LogDebug("CountUploadedRecordingsAsync [{uploadedCount}] of [{total}] files present in [{targetDir}]",
                uploadedCount, request.FileList.Count, targetDir);
            return Response<int>.Success(uploadedCount, "", nameof(CountUploadedRecordingsAsync));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception on CountUploadedRecordingsAsync. Message: [{message}]", exception.Message);
            return Response<int>.Error(exception.Message, nameof(CountUploadedRecordingsAsync));
        }
    }

    /// <summary>
    /// Shared by the three read methods. It turns a vehicle lookup into the list of .mp4 names
    /// found on the vehicle, or into an Error or Info response that the callers map onto their own
    /// types.
    /// </summary>
    private Response<IList<string>> GetRecordings(string vehicleId, Response<Vehicle> vehicleResponse)
    {
        if (!vehicleResponse.IsSuccess)
        {
            return Response<IList<string>>.Error(vehicleResponse.Message, nameof(GetRecordings));
        }

        var vehicle = vehicleResponse.Value;

        if (string.IsNullOrWhiteSpace(vehicle.VehicleNo))
        {
            return Response<IList<string>>.Info(new List<string>(), $"Vehicle {vehicleId} not found", nameof(GetRecordings));
        }

        // Runs a fixed ls over SSH, using the vehicle's host and the default credentials.
        var commandResponse = ExecuteGetRecordingsCommand(vehicle);
        if (!commandResponse.Success)
        {
            _logger.LogError("Ssh command execution not success. Message => [{message}]", commandResponse.Message);
            return Response<IList<string>>.Error("Failed to retrieve recordings. " + commandResponse.Message, nameof(GetRecordings));
        }

        // The ls output is split into lines, and only names ending in .mp4 in any letter case are
        // kept. Parsing against the name pattern happens later, in GroupRecordingsBasedOnCam.
        var recordings = commandResponse.Content.SplitOnCarriageReturn()
            .Where(x => x.EndsWith(".mp4", StringComparison.InvariantCultureIgnoreCase)).ToList();
        
        var list = commandResponse.Content.SplitOnCarriageReturn();
        _logger.LogDebug(list.Count.ToString());
        return Response<IList<string>>.Success(recordings, "", nameof(GetRecordings));
    }

    private Response<bool> DoUploadMissingRecordings(Response<Vehicle> vehicleResponse,
        CctvUploadRequest request, IProgress<int> progress)
    {
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(DoUploadMissingRecordings));
        }

        var vehicle = vehicleResponse.Value;

        if (string.IsNullOrWhiteSpace(vehicle.VehicleNo))
        {
            return Response<bool>.Info(false, $"Vehicle {request.VehicleId} not found", nameof(DoUploadMissingRecordings));
        }

        // Any command failure, including an unresolved command or unresolvable source files, shows
        // up as Success false. Its message is passed through unchanged.
        var commandResponse = ExecuteScpCommandWithProgress(vehicle, request, progress);

        if (commandResponse.Success)
        {
            return Response<bool>.Success(true, "", nameof(DoUploadMissingRecordings));
        }
        
        _logger.LogError("Scp command execution not success. Message => [{message}]", commandResponse.Message);
        return Response<bool>.Error(commandResponse.Message, nameof(DoUploadMissingRecordings));
    }

    /// <summary>
    /// Names that do not match RawRecordingPattern become null and are dropped. With no model every
    /// parsed recording is kept. Sorting by date before grouping keeps each camera's items in date
    /// order, because GroupBy preserves source order. Keys are compared as strings, so "cam10"
    /// comes before "cam2".
    /// </summary>
    private IEnumerable<IGrouping<string, VehicleRecording>> GroupRecordingsBasedOnCam(IList<string> recordings,
        RecordingModel? model = null)
    {
        var groupedRecordings = recordings
            .Select(FormatToVehicleRecording())
            .Where(x => x is not null)
            .Where(x => model is null || x.RecordingDate.Between(model.BeginDate, model.EndDate))
            .OrderBy(x => x.RecordingDate)
            .GroupBy(x => x.CamId)
            .OrderBy(x => x.Key);

        return groupedRecordings;
    }

    private static IDictionary<string, List<string>> ToDictionaryOfList(
        IEnumerable<IGrouping<string, VehicleRecording>> items)
    {
        return items.ToDictionary(x => x.Key, x => x.Select(y => y.Recording).ToList());
    }

    private static IDictionary<string, int> ToDictionaryOfCount(
        IEnumerable<IGrouping<string, VehicleRecording>> items)
    {
        // The Select does not change the count. Each value is simply the number of recordings in
        // that camera group.
        return items.ToDictionary(x => x.Key, x => x.Select(y => y.Recording).Count());
    }

    /// <summary>
    /// Returns a selector for LINQ. It yields null for names that do not fit RawRecordingPattern,
    /// and the caller filters those out.
    /// </summary>
    private static Func<string, VehicleRecording?> FormatToVehicleRecording()
    {
        return recording =>
        {
            var reg = Regex.Match(recording, RawRecordingPattern);
            if (!reg.Success)
            {
                return null;
            }
            
            var recordingInfo = new VehicleRecording
            {
                Recording = recording,
                VehicleId = reg.Groups["vehicleId"].Value.ToInteger(),
                CamId = $"cam{reg.Groups["camNumber"].Value.ToInteger()}",
                RecordingDate = reg.Groups["date"].Value.ConvertToDateTime("yyyyMMddHHmmss"),
            };

            return recordingInfo;
        };
    }

    /// <summary>
    /// Turns a raw name into "&lt;operator key
    /// lowercased&gt;_&lt;vehicleId&gt;_cam&lt;n&gt;_&lt;date&gt;&lt;ext&gt;", keeping the captured
    /// digits exactly as written. A name like "D_busid_42_cam3_x.mp4", where D is 14 digits,
    /// becomes "key_42_cam3_D.mp4". Names that do not match come back unchanged.
    /// </summary>
    private string FormatToNewName(string fileName)
    {
        var reg = Regex.Match(fileName, RawRecordingPattern);

        if (!reg.Success)
        {
            return fileName;
        }

        var extension = GetFileExtension(fileName);
        var prefix = _operatorInfoSettings.Key.ToLowerInvariant();
        var vehicleId = reg.Groups["vehicleId"];
        var camNumber = reg.Groups["camNumber"];
        var date = reg.Groups["date"];
        
        var formattedFileName = $"{prefix}_{vehicleId}_cam{camNumber}_{date}{extension}";

        return formattedFileName;
    }

    private NetworkCommandResponse ExecuteScpCommandWithProgress(Vehicle vehicle, CctvUploadRequest request, IProgress<int> progress)
    {
        _logger.LogDebug("Execute SCP command with progress");
        var rawSourceFilesResponse = GetRawSourceFiles(vehicle, request);

        // Info means nothing needs fetching, such as when every file is already present, and it
        // counts as a success with no progress. Error and Warning, the latter used when every file
        // is missing on the vehicle, count as failure.
        if (!rawSourceFilesResponse.IsSuccess)
        {
            switch (rawSourceFilesResponse.ResponseLevel)
            {
                case ResponseLevel.Info:
                    _logger.LogInformation(
                        "Nothing to download for request [{requestId}] - [{message}]. No progress will be reported.",
                        request.RequestId, rawSourceFilesResponse.Message);
                    return new NetworkCommandResponse { Success = true, Content = rawSourceFilesResponse.Message };
                case ResponseLevel.Error:
                case ResponseLevel.Warning:
                    _logger.LogWarning(
                        "Unable to resolve source files for request [{requestId}] - [{message}]",
                        request.RequestId, rawSourceFilesResponse.Message);
                    return new NetworkCommandResponse { Success = false, Content = rawSourceFilesResponse.Message, Message = rawSourceFilesResponse.Message };
            }
        }

        var sourceFiles = rawSourceFilesResponse.Value.SourceFiles;
        // The number of files already present is passed on as LastFileIndex, so the command can
        // count progress from the point where earlier runs stopped.
        var lastFileIndex = rawSourceFilesResponse.Value.AlreadyUploadedCount;

        _logger.LogInformation(
            "Starting SCP download of [{count}] files for request [{requestId}], resuming from index [{lastFileIndex}] of [{total}]",
            sourceFiles.Count, request.RequestId, lastFileIndex, request.FileList.Count);

        var credentials = BuildNetworkClientCredentials(vehicle);
        var parameters = BuildScpCommandParameters(vehicle.VehicleNo, request.UploadType, request.PrimaryVcg, lastFileIndex, sourceFiles);
        // The factory returns a general command, and only the SCP copy type supports progress. Any
        // other type, or null, gives the failure response below.
        var scpCommand = _networkCommandFactory.Build(credentials, "Download", parameters) as ScpCopyRemoteFilesCommand;

        return scpCommand?.ExecuteWithProgress(progress, FormatToNewName) 
            ?? new NetworkCommandResponse { Success = false, Message = "Network command is null or incorrect" };
    }

    /// <summary>
    /// Sorts each requested file into one of three lists. It is already present locally with the
    /// right size, it is found on the vehicle (its raw name is collected for download), or it is
    /// missing. Only the raw names go on to the SCP step; the other two lists feed logging and the
    /// summary checks.
    /// </summary>
    private Response<RawSourceFiles> GetRawSourceFiles(Vehicle vehicle, CctvUploadRequest request)
    {
        List<string> sourceFiles = []; // Files that actually need downloading
        List<string> alreadyUploaded = []; // Files already successfully downloaded
        List<string> missingFiles = []; // Files not found on the camera
        var sourceDir = BuildRecordingsSourceDirectory(request.UploadType);
        string targetDir;
        try
        {
            targetDir = BuildRecordingsTargetDirectory(vehicle.VehicleNo, request.UploadType, request.PrimaryVcg).EnsureTrailingDelimiter();
        }
        catch (ArgumentException exception)
        {
            _logger.LogError(exception, "Exception on GetRawSourceFiles. Message: [{message}]",
                exception.Message);
            return Response<RawSourceFiles>.Error(exception.Message, nameof(GetRawSourceFiles));
        }

        foreach (var file in request.FileList)
        {
            try
            {
                // The local path is checked against the target directory before it is used, so a
                // key containing ".." that escapes the directory throws. The catch below then ends
                // the whole scan with an Error.
                var fileLocalPath = EnsureWithinDirectory(targetDir, targetDir + file.Key);
                if (!IsFileNeedReDownload(fileLocalPath, file.Value))
                {
                    _logger.LogDebug("File [{fileName}] is already uploaded successfully", fileLocalPath);
                    alreadyUploaded.Add(fileLocalPath);
                    continue;
                }

                // One SSH find runs per file that still needs downloading, so N files to fetch
                // means N round trips.
                var commandResponse = ExecuteGetRawFileNameCommand(vehicle, file.Key, sourceDir);

                if (!commandResponse.Success)
                {
                    _logger.LogDebug("Unable to get the file [{fileName}]. Message => [{message}]", fileLocalPath, commandResponse.Message);
                    missingFiles.Add(fileLocalPath);
                    continue;
                }

                if (string.IsNullOrEmpty(commandResponse.Content))
                {
                    _logger.LogDebug("File [{fileName}] is not found", fileLocalPath);
                    missingFiles.Add(fileLocalPath);
                    continue;
                }

                // Only the file-name part of the find output is kept, because the SCP command
                // receives the source directory separately.
                var rawFileName = Path.GetFileName(commandResponse.Content.Trim());
                sourceFiles.Add(rawFileName);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Exception on GetRawSourceFiles. Message: [{message}]",
                    exception.Message);
                return Response<RawSourceFiles>.Error(exception.Message, nameof(GetRawSourceFiles));
            }
        }

        _logger.LogInformation(
            "GetRawSourceFiles for request [{requestId}]: [{toDownload}] to download, [{alreadyUploaded}] already uploaded, [{missing}] missing of [{total}] files. Target [{targetDir}]",
            request.RequestId, sourceFiles.Count, alreadyUploaded.Count, missingFiles.Count, request.FileList.Count, targetDir);

        if (missingFiles.Count > 0)
        {
            _logger.LogWarning(
                "Files not found on vehicle [{vehicleNo}] for request [{requestId}]: [{missingFiles}]",
                vehicle.VehicleNo, request.RequestId, string.Join(", ", missingFiles));
        }

        // This check runs before the all-missing one, so an empty FileList (0 == 0) returns Info
        // "All files already downloaded successfully".
        if (alreadyUploaded.Count == request.FileList.Count)
        {
            return Response<RawSourceFiles>.Info(
                new RawSourceFiles(new List<string>(), alreadyUploaded.Count),
                "All files already downloaded successfully", nameof(GetRawSourceFiles));
        }

        if (missingFiles.Count == request.FileList.Count)
        {
            return Response<RawSourceFiles>.Warning(
                new RawSourceFiles(new List<string>(), 0),
                "All files not found", nameof(GetRawSourceFiles));
        }

        // If some files are already present and all the others are missing, the result is still
        // Success, with an empty SourceFiles list and a nonzero count.
        return Response<RawSourceFiles>.Success(new RawSourceFiles(sourceFiles, alreadyUploaded.Count), "", nameof(GetRawSourceFiles));
    }


    /// <summary>
    /// True when the local file is absent or its length differs from the expected size. A partial
    /// or oversized copy is fetched again.
    /// </summary>
    private static bool IsFileNeedReDownload(string fileName, long fileSize)
    {
        if (!File.Exists(fileName))
        {
            return true;
        }

        var file = new FileInfo(fileName);
        return file.Length != fileSize;
    }

    #region Command

    /// <summary>
    /// The command runs against the vehicle's host with the default credentials. The descriptive
    /// name passed to the factory includes the vehicle number.
    /// </summary>
    private NetworkCommandResponse ExecuteGetRecordingsCommand(Vehicle vehicle)
    {
        var credentials = BuildNetworkClientCredentials(vehicle);
        var parameters = BuildGetRecordingsCommandParameters();
        var sshCommand = _networkCommandFactory.Build(credentials, $"Get vehicle {vehicle.VehicleNo} Recordings", parameters);

        if (sshCommand is null)
        {
            return new NetworkCommandResponse { Success = false, Message = "Network command is null" };
        }

        return sshCommand.Execute();
    }

    private NetworkCommandResponse ExecuteGetRawFileNameCommand(Vehicle vehicle, string fileName, string sourceDir)
    {
        var credentials = BuildNetworkClientCredentials(vehicle);
        var parameters = BuildGetRawFileNameCommandParameters(fileName, sourceDir);
        var sshCommand = _networkCommandFactory.Build(credentials, $"Get raw file name of {fileName}", parameters);

        if (sshCommand is null)
        {
            return new NetworkCommandResponse { Success = false, Message = "Network command is null" };
        }

        return sshCommand.Execute();
    }

    /// <summary>
    /// Every value is passed as a string: the source files are joined with commas and the index is
    /// written as decimal text. The target directory has no trailing delimiter added here.
    /// </summary>
    private IList<KeyValuePair<string, string>> BuildScpCommandParameters(string vehicleId, CctvUploadRequestType requestType,
        string primaryVcg, int lastFileIndex, IList<string> sourceFiles)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("ScpCommandRequestType", ScpCommandRequestType.Download.ToString()),
            new("SourceDirectory", BuildRecordingsSourceDirectory(requestType)),
            new("TargetDirectory", BuildRecordingsTargetDirectory(vehicleId, requestType, primaryVcg)),
            new ("SourceFiles", string.Join(',', sourceFiles)),
            new("LastFileIndex", lastFileIndex.ToString()),
        };

        return parameters;
    }

    /// <summary>
    /// The listed folder is fixed and does not come from the SourceDirectory setting.
    /// </summary>
    private IList<KeyValuePair<string, string>> BuildGetRecordingsCommandParameters()
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("SshCommandType", "RunShellCommand"),
            new("ShellCommand", "ls /mnt/cameraRecord/recordings"),
        };

        return parameters;
    }

    /// <summary>
    /// Builds a find command that locates the raw file on the vehicle for a formatted name, by
    /// matching vehicle id, date, camera and extension as separate -name filters.
    /// </summary>
    private static IList<KeyValuePair<string, string>> BuildGetRawFileNameCommandParameters(string formattedFileName, string sourceDir)
    {
        string GetCommand(string fileName)
        {
            var reg = Regex.Match(fileName, FormattedRecordingPattern);
            if (!reg.Success)
            {
                return "";
            }

            var extension = GetFileExtension(fileName);
            // The extension may contain only letters and digits after an optional dot. For any
            // other value the shell command is left empty.
            if (!Regex.IsMatch(extension ?? "", @"^\.?[A-Za-z0-9]*$"))
            {
                return "";
            }

            var vehicleId = reg.Groups["vehicleId"];
            var camNumber = reg.Groups["camNumber"];
            var date = reg.Groups["date"];

            var sb = new StringBuilder();
            sb.Append($"find {sourceDir} -type f \\( ");
            sb.Append($"-name \"*{vehicleId}*\" ");
            sb.Append($"-and -name \"*{date}*\" ");
            // The underscore after the camera number stops "cam3" from also matching "cam30". This
            // relies on the underscore that follows the camera number in raw names.
            sb.Append($"-and -name \"*cam{camNumber}_*\" ");
            sb.Append($"-and -name \"*{extension}\" ");
            sb.Append(@"\)");

            return sb.ToString();
        }

        var parameters = new List<KeyValuePair<string, string>>
        {
            new("SshCommandType", "RunShellCommand"),
            new("ShellCommand", GetCommand(formattedFileName)),
        };

        return parameters;
    }

    /// <summary>
    /// Every vehicle is reached with the same default username and password from
    /// VehicleInfoSettings. Only the host, taken from R5IPAddress, varies.
    /// </summary>
    private NetworkClientCredentials BuildNetworkClientCredentials(Vehicle vehicle)
    {
        var credentials = new NetworkClientCredentials
        {
            Host = vehicle.R5IPAddress,
            Name = $"Connect to vehicle {vehicle.VehicleNo}",
            UserName = _vehicleInfoSettings.DefaultUsername,
            Password = _vehicleInfoSettings.DefaultPassword
        };

        return credentials;
    }

    /// <summary>
    /// Snapshot requests read from "snapshots" under the configured source directory. Every other
    /// request type reads from "recordings".
    /// </summary>
    private string BuildRecordingsSourceDirectory(CctvUploadRequestType requestType)
    {
        var directory = _cctvUploadSettings.SourceDirectory.EnsureTrailingDelimiter();
        var recordingsType = requestType == CctvUploadRequestType.Snapshot ? "snapshots" : "recordings";
        
        return $"{directory}{recordingsType}";
    }

    /// <summary>
    /// Picks the snapshot or recordings base directory and appends
    /// "&lt;vehicleId&gt;/&lt;primaryVcg&gt;" with a forward slash. It throws ArgumentException if
    /// those values move the path outside the base.
    /// </summary>
    private string BuildRecordingsTargetDirectory(string vehicleId,
        CctvUploadRequestType requestType, 
        string primaryVcg)
    {
        var directory = requestType == CctvUploadRequestType.Snapshot
            ? _cctvUploadSettings.TargetSnapshotsDirectory
            : _cctvUploadSettings.TargetRecordingsDirectory;

        directory = directory.EnsureTrailingDelimiter();
        return EnsureWithinDirectory(directory, $"{directory}{vehicleId}/{primaryVcg}");
    }

    /// <summary>
    /// Both paths are made absolute, which resolves "..", and both are given a trailing separator
    /// before an ordinal, case-sensitive prefix test. With base "/data/rec/", the path
    /// "/data/recordings" fails and "/data/rec/../etc" resolves to "/data/etc/" and fails, while
    /// the base itself passes. An empty argument stands for the current directory. The caller's
    /// original string is returned, not the resolved form.
    /// </summary>
    private static string EnsureWithinDirectory(string baseDirectory, string path)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        if (!Path.EndsInDirectorySeparator(fullPath))
        {
            fullPath += Path.DirectorySeparatorChar;
        }

        if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Path [{path}] is outside of [{baseDirectory}]");
        }

        return path;
    }
    
    /// <summary>
    /// SourceFiles holds raw file names as found on the vehicle. AlreadyUploadedCount is the number
    /// of requested files already present locally.
    /// </summary>
    private sealed record RawSourceFiles(IList<string> SourceFiles, int AlreadyUploadedCount);

    #endregion
}
