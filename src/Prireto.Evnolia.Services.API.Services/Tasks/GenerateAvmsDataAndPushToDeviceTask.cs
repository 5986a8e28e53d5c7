/*
 * Builds AVMS XML files for one vehicle, copies them to a device over a network command on port
 * 22, and can announce the next stop through MQTT text-to-speech. Execute and ExecuteAsync run the
 * same chain: check the device IP, ping it, generate real or dummy files depending on whether the
 * vehicle is on a route, push the vehicle folder, then publish one announcement per configured
 * language. Each failed step logs and returns false, and any exception is caught and also turned
 * into false. All inputs come from the AvmsDeviceTaskData given at construction, which every
 * helper reads directly; the push copies WorkingDir/VehicleLabel, the same working directory
 * handed to the generator.
 */
using System.Diagnostics;
using System.Text;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Interfaces;
using Prireto.Common.Network.Utils;
using Prireto.Integration.MQTT.CommandRequests;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Evnolia.Domain.AVMS;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Tasks;

/// <summary>
/// One instance serves one device and one vehicle, because the target, credentials and paths are
/// all fixed by the task data captured in the constructor.
/// </summary>
public class GenerateAvmsDataAndPushToDeviceTask
{
    private IAvmsGeneratorServices _avmsGeneratorServices;
    private INetworkCommandFactory _networkCommandFactory;
    private IMqttCommandRequestFactory _mqttCommandRequestFactory;
    /// <summary>
    /// Holds every per-run input: device IP, user name and password, vehicle label, working
    /// directory, route flag and the text-to-speech settings.
    /// </summary>
    private AvmsDeviceTaskData _taskData;
    private readonly ILogger<GenerateAvmsDataAndPushToDeviceTask> _logger;

    public GenerateAvmsDataAndPushToDeviceTask(IAvmsGeneratorServices avmsGeneratorServices, INetworkCommandFactory networkCommandFactory, IMqttCommandRequestFactory mqttCommandRequestFactory, AvmsDeviceTaskData taskData, ILoggerFactory loggerFactory)
    {
        _avmsGeneratorServices = avmsGeneratorServices;
        _networkCommandFactory = networkCommandFactory;
        _mqttCommandRequestFactory = mqttCommandRequestFactory;
        _taskData = taskData;
        _logger = loggerFactory.CreateLogger<GenerateAvmsDataAndPushToDeviceTask>();
    }

    /// <summary>
    /// The timeout is used twice: multiplied by 1000 for the ping (5 becomes 5000) and passed
    /// unchanged into the network credentials. Returns true only when the IP check, the ping, file
    /// generation and the push command build all succeed; the announcement step that follows cannot
    /// make it return false.
    /// </summary>
    public bool Execute(int timeout = 0)
    {
        _logger.LogInformation("GenerateAvmsDataAndPushToDeviceTask.Execute (Sync)");
        var stopWatch = new Stopwatch();
        stopWatch.Start();
        try
        {
            if (!_taskData.TargetDeviceIp.IsValidIpAddress())
            {
                _logger.LogError("IP Address [{ipAddress}] is invalid", _taskData.TargetDeviceIp);
                return false;
            }

            // The ping runs before any files are generated, so an unreachable device costs no
            // generation work.
            var pingResponse = PingHelper.ExecuteWithTimeout(_taskData.TargetDeviceIp, timeout * 1000);
            // Both the call result and the Online flag are checked: a ping call that works but
            // reports the device offline is still a failure.
            if (!pingResponse.IsSuccess || !pingResponse.Value.Online)
            {
                _logger.LogError("Target Ping Failed for [{targetName}] on [{targetHost}] - [{errorMessage}]", _taskData.TargetDeviceUserName, _taskData.TargetDeviceIp, pingResponse.Message);
                return false;
            }
            
            // On a route the real files are built; otherwise dummy files are built for the same
            // label and directory, so the device always receives a full set.
            var generateAvmsXmlFilesResponse = _taskData.IsVehicleOnRoute ? _avmsGeneratorServices.GenerateAvmsXmlFilesByVehicleLabel(_taskData.VehicleLabel, _taskData.WorkingDir) : _avmsGeneratorServices.GenerateDummyAvmsXmlFilesByVehicleLabel(_taskData.VehicleLabel, _taskData.WorkingDir);
            if (!generateAvmsXmlFilesResponse.IsSuccess)
            {
                _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: GenerateAvmsXmlFilesByVehicleLabel failed with message [{errorMessage}]", generateAvmsXmlFilesResponse.Message);
                return false;
            }
            // Kept for the announcement step, which runs only after the files have been pushed.
            var nextStopInformation = generateAvmsXmlFilesResponse.Value.NextStopInfo;
            
            var networkClientCredentials = BuildNetworkClientCredentials(timeout);
            var commandName = "PushAvmsDataToDevice";
            var commandParameters = BuildCommandParameters();
            var networkCommand = _networkCommandFactory.Build(networkClientCredentials, commandName, commandParameters);
            // A null command from the factory is treated as a failure; the outcome of Execute
            // itself is not checked here.
            if (networkCommand != null)
                networkCommand.Execute();
            else
            {
                _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: NetworkCommand is null");
                return false;
            }
   
            
            // If NextStopInfo is null, the helper logs and returns, and this method still ends
            // with true.
            if (_taskData.PlayNextStopTts)
                ExecuteNextStopMqttCommand(nextStopInformation);

            stopWatch.Stop();
            _logger.LogDebug("GenerateAvmsDataAndPushToDeviceTask.Execute (Sync) in [{executionTime}] ms", stopWatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error GenerateAvmsDataAndPushToDeviceTask.Execute (Sync) with message: [{errorMessage}]", e.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pushes whatever already sits in the vehicle folder, with no IP check, ping or generation and
    /// a fixed timeout of 30. Failures are only logged, and exceptions are not caught here, so they
    /// reach the caller.
    /// </summary>
    public void PushAvmsDummy()
    {
        var networkClientCredentials = BuildNetworkClientCredentials(30);
        var commandName = "PushAvmsDataToDevice";
        var commandParameters = BuildCommandParameters();
        var networkCommand = _networkCommandFactory.Build(networkClientCredentials, commandName, commandParameters);
        if (networkCommand != null)
            networkCommand.Execute();
        else
        {
            _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: NetworkCommand is null");
            return;
        }
    }
    /// <summary>
    /// Same steps and results as Execute, except that file generation is awaited; the ping, the
    /// push and the announcements still run synchronously on the calling thread.
    /// </summary>
    public async Task<bool> ExecuteAsync(int timeout = 0)
        {
            _logger.LogInformation("GenerateAvmsDataAndPushToDeviceTask.Execute (Async)");
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                if (!_taskData.TargetDeviceIp.IsValidIpAddress())
                {
                    _logger.LogError("IP Address [{ipAddress}] is invalid", _taskData.TargetDeviceIp);
                    return false;
                }

                var pingResponse = PingHelper.ExecuteWithTimeout(_taskData.TargetDeviceIp, timeout * 1000);
                if (!pingResponse.IsSuccess || !pingResponse.Value.Online)
                {
                    _logger.LogError("Target Ping Failed for [{targetName}] on [{targetHost}] - [{errorMessage}]", _taskData.TargetDeviceUserName, _taskData.TargetDeviceIp, pingResponse.Message);
                    return false;
                }
                // Awaits the async variants of the same two generators, chosen by
                // IsVehicleOnRoute.
                var generateAvmsXmlFilesResponse = _taskData.IsVehicleOnRoute ? await _avmsGeneratorServices.GenerateAvmsXmlFilesByVehicleLabelAsync(_taskData.VehicleLabel, _taskData.WorkingDir) : await _avmsGeneratorServices.GenerateDummyAvmsXmlFilesByVehicleLabelAsync(_taskData.VehicleLabel, _taskData.WorkingDir);
                if (!generateAvmsXmlFilesResponse.IsSuccess)
                {
                    _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: GenerateAvmsXmlFilesByVehicleLabelAsync failed with message [{errorMessage}]", generateAvmsXmlFilesResponse.Message);
                    return false;
                }
                
                var nextStopInformation = generateAvmsXmlFilesResponse.Value.NextStopInfo;
                var networkClientCredentials = BuildNetworkClientCredentials(timeout);
                var commandName = "PushAvmsDataToDevice";
                var commandParameters = BuildCommandParameters();
                var networkCommand = _networkCommandFactory.Build(networkClientCredentials, commandName, commandParameters);
                if (networkCommand != null)
                    networkCommand.Execute();
                else
                {
                    _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: NetworkCommand is null");
                    return false;
                }
  
                
                if (_taskData.PlayNextStopTts)
                    ExecuteNextStopMqttCommand(nextStopInformation);

                stopWatch.Stop();
                _logger.LogDebug("GenerateAvmsDataAndPushToDeviceTask.Execute (Async) in [{executionTime}] ms", stopWatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error GenerateAvmsDataAndPushToDeviceTask.Execute (Async) with message: [{errorMessage}]", e.Message);
                return false;
            }

            return true;
        }

    /// <summary>
    /// Writes the next-stop data as indented JSON to NextStopInfo_&lt;VehicleLabel&gt;.json in the
    /// working directory, overwriting any earlier file.
    /// </summary>
    private void ToLog(AvmsNextStopInfo nextStopInformation)
    {
        var jsonContent = MTJsonConvert.SerializeJsonObject(nextStopInformation, true, "");
        File.WriteAllText(_taskData.WorkingDir.EnsureTrailingDelimiter() + "NextStopInfo_" + _taskData.VehicleLabel + ".json", jsonContent);
    }

    /// <summary>
    /// Publishes one text message per entry in NextStopTtsData, in list order. If the factory
    /// returns null for one entry, the method returns, so the languages after it are not announced.
    /// </summary>
    private void ExecuteNextStopMqttCommand(AvmsNextStopInfo nextStopInformation)
    {
        if (nextStopInformation == null)
        {
            _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: NextStopInformation is null");
            return;
        }

        // The device user name serves as both the MQTT client name and the client id, and the
        // device IP serves as the broker host.
        var mqttClientSettings = new MqttClientSettings
        {
            Name = _taskData.TargetDeviceUserName,
            ClientId = _taskData.TargetDeviceUserName,
            Host = _taskData.TargetDeviceIp,
        };

        foreach (var ttsConfig in _taskData.NextStopTtsData)
        {
            var payload = BuildPayload(ttsConfig, nextStopInformation);
            var commandParameters = new List<KeyValuePair<string, string>>
            {
                new("MqttCommandRequestType", MqttCommandRequestType.PublishText.ToString()),
                new("Payload", payload),
            };
            var mqttCommand = _mqttCommandRequestFactory.Build(mqttClientSettings, "NextStopTTS", commandParameters);
            if (mqttCommand == null)
            {
                _logger.LogError("Error in GenerateAvmsDataAndPushToDeviceTask: MqttCommandRequest is null");
                return;
            }

            _logger.LogInformation("Next Stop Announcement: [{language}] [{nextStopName}]", ttsConfig.Language, nextStopInformation.NextStopName);
            mqttCommand.Execute();
        }
    }

    /// <summary>
    /// Builds a small JSON object by hand. For example, PreText "Next stop" and stop name "SW Main
    /// St" give "Next stop South West Main St." with a final period added because one was missing.
    /// </summary>
    private string BuildPayload(AvmsNextStopTtsConfig nextStopTtsConfig, AvmsNextStopInfo nextStopInformation)
    {
        var payloadBuilder = new StringBuilder();
        var nextStopName = ApplyAbbreviationToFullTextReplacementRules(nextStopInformation);
        var publishText = nextStopTtsConfig.PreText + " " + nextStopName;
        if (!publishText.EndsWith("."))
            publishText += ".";
        
        payloadBuilder.Append("{ ");
        // JsonConvert.ToString quotes the text and escapes quotes and backslashes, so stop names
        // with those characters still give valid JSON.
        payloadBuilder.Append($" \"txt\": {Newtonsoft.Json.JsonConvert.ToString(publishText)}, ");
        // The language value goes in without escaping.
        payloadBuilder.Append($" \"languange\": \"{nextStopTtsConfig.Language}\" ");
        payloadBuilder.Append(" } ");
        return payloadBuilder.ToString();
    }
    
    /// <summary>
    /// Expands street and direction abbreviations in the stop name before it is spoken. Entries are
    /// applied in list order, each through the start, middle and end rules in turn. Matching is
    /// case-sensitive and needs whole space-separated tokens, so "Northgate" or "sw Rd" stay as
    /// they are.
    /// </summary>
    private static string ApplyAbbreviationToFullTextReplacementRules(AvmsNextStopInfo nextStopInformation)
    {
        // Compass letters are expanded only at the start or in the middle, so "Avenue N" keeps its
        // trailing N; "Pl" is expanded only in the middle or at the end, so a name that begins
        // with "Pl " is left alone.
        var abbreviationReplacementInformList = new List<AbbreviationInfo>
        {
            new("SW", "South West", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("NW", "North West", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("SE", "South East", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("NE", "North East", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("N", "North", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("E", "East", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("S", "South", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("W", "West", [AbbreviationRules.Start, AbbreviationRules.Middle]),
            new("Pl", "Place", [AbbreviationRules.Middle, AbbreviationRules.End]),
        };

        // No null check here: the caller has already made sure the info object is not null.
        var nextStopText = nextStopInformation.NextStopName;
        foreach (var abbreviationReplacementInfo in abbreviationReplacementInformList)
        {
            nextStopText = ApplyAbbreviationStartRule(nextStopText, abbreviationReplacementInfo);
            nextStopText = ApplyAbbreviationMiddleRule(nextStopText, abbreviationReplacementInfo);
            nextStopText = ApplyAbbreviationEndRule(nextStopText, abbreviationReplacementInfo);
        }
        return nextStopText;
    }
    
    /// <summary>
    /// Only replaces the abbreviation as the first word, followed by a space. "N Vancouver" becomes
    /// "North Vancouver"; a name that is just "N" has no trailing space and does not match.
    /// </summary>
    private static string ApplyAbbreviationStartRule(string nextStopText, AbbreviationInfo abbrInfo)
    {
        var resultNextStopText = nextStopText;
        if (abbrInfo.Rules.Contains(AbbreviationRules.Start))
        {
            var token = abbrInfo.Abbreviation + " ";
            if (nextStopText.StartsWith(token))
            {
                var restNextStopText = nextStopText.Substring(token.Length);
                resultNextStopText = abbrInfo.FullText + " " + restNextStopText;
            }
        }
        return resultNextStopText;
    }
    
    /// <summary>
    /// Surrounding spaces limit the match to a whole word inside the name. Replace changes every
    /// separate occurrence: "Main Pl Station" becomes "Main Place Station".
    /// </summary>
    private static string ApplyAbbreviationMiddleRule(string nextStopText, AbbreviationInfo abbrInfo)
    {
        var resultNextStopText = nextStopText;
        if (abbrInfo.Rules.Contains(AbbreviationRules.Middle))
        {
            var token = " " + abbrInfo.Abbreviation + " ";
            if (nextStopText.Contains(token))
            {
                resultNextStopText = nextStopText.Replace(token, " " + abbrInfo.FullText + " ");
            }
        }
        return resultNextStopText;
    }
    
    /// <summary>
    /// Only replaces the abbreviation as the last word. "Granville Pl" loses its last three
    /// characters (" Pl") and becomes "Granville Place".
    /// </summary>
    private static string ApplyAbbreviationEndRule(string nextStopText, AbbreviationInfo abbrInfo)
    {
        var resultNextStopText = nextStopText;
        if (abbrInfo.Rules.Contains(AbbreviationRules.End))
        {
            var token = " " + abbrInfo.Abbreviation;
            if (nextStopText.EndsWith(token))
            {
                resultNextStopText = nextStopText.Substring(0, nextStopText.Length - token.Length) + " " + abbrInfo.FullText;
            }
        }
        return resultNextStopText;
    }

    
    /// <summary>
    /// The source is WorkingDir plus VehicleLabel, each given a trailing delimiter, so the copy
    /// takes the contents of that folder and not the folder name. The target is a fixed absolute
    /// path on the device.
    /// </summary>
    private IList<KeyValuePair<string, string>> BuildCommandParameters()
    {
        var sourceDirectory = _taskData.WorkingDir.EnsureTrailingDelimiter() + _taskData.VehicleLabel;
        sourceDirectory = sourceDirectory.EnsureTrailingDelimiter();
        
        return new List<KeyValuePair<string, string>>
        {
            new ("SftpCommandRequestType", "CopyLocalFiles"),
            new ("SourceDirectory", sourceDirectory),
            new ("TargetDirectory", "/opt/mnp/swf"),
        };
    }

    /// <summary>
    /// Connects on port 22 as root with the password from the task data. Timeout is passed on as
    /// given, without the ×1000 applied to the ping.
    /// </summary>
    private NetworkClientCredentials BuildNetworkClientCredentials(int timeout)
    {
        var result = new NetworkClientCredentials
        {
            Name = _taskData.TargetDeviceUserName,
            Host = _taskData.TargetDeviceIp,
            Port = 22,
            UserName = "root",
            Password = _taskData.Password,
            Timeout = timeout,
        };
            
        // Logs the name, host, port and user, and leaves out the password.
        _logger.LogDebug("BuildNetworkClientCredentials: [{name}] [{host}]:[{port}] as [{userName}]", result.Name, result.Host, result.Port, result.UserName);
        return result;
    }
    
    /// <summary>
    /// Positions in the stop name where an abbreviation may be expanded; an entry can allow more
    /// than one.
    /// </summary>
    private enum AbbreviationRules
    {
        Start,
        Middle,
        End,
    }

    /// <summary>
    /// One replacement rule: the short form, its full text, and the positions where it is allowed.
    /// </summary>
    private class AbbreviationInfo
    {
        public string Abbreviation { get; set; }
        public string FullText { get; set; }
        /// <summary>
        /// Getter-only and filled in the constructor, so the rule set is fixed once the object is
        /// built.
        /// </summary>
        public IList<AbbreviationRules> Rules { get; } = new List<AbbreviationRules>();

        public AbbreviationInfo(string abbreviation, string fullText, IList<AbbreviationRules> abbrRules)
        {
            Abbreviation = abbreviation;
            FullText = fullText;
            // Copies the given rules into its own list, so later changes to the array passed in do
            // not affect this entry.
            foreach (var rule in abbrRules)
            {
                Rules.Add(rule);
            }
        }
    }
}
