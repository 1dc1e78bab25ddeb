/*
 * Applies one registry change described by a step. The constructor reads the command, the key and
 * any value, type or file parameters from the action element into readonly fields. Execute checks
 * the optional condition, then performs the command through RegistryManager. Errors from each
 * command are caught and logged as tab-separated FAILURE lines rather than thrown.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using Utilities;
using Utilities.Interfaces;

namespace MachineOptimizationTool.Template
{
    public class RegistryActionStep : ActionStep
    {
        public enum RegCommand { Add, DeleteKey, DeleteValue, Load, Unload };
        /// <summary>
        /// REG_BINARY has value 0, so it is the type used when the type element is missing or
        /// unrecognized.
        /// </summary>
        public enum RegValueType { REG_BINARY, REG_DWORD, REG_SZ, REG_MULTI_SZ };

        private readonly RegCommand _commandType;
        private readonly RegValueType _valueType;
        private readonly string _keyName;
        private readonly string _valueName;
        private readonly string _fileName;
        private readonly string _valueData;

        /// <summary>
        /// keyName is read for every command; if it or params is missing, the catch logs the error
        /// and all fields keep their defaults, leaving _commandType as Add, its first member, with
        /// a null key.
        /// </summary>
        public RegistryActionStep(XmlElement node, ILogManager logger) : base(node, logger)
        {
            ActionType = StepActionType.Registry;
            try
            {
                var actionNode = node.SelectSingleNode("action");
                var paramsNode = actionNode.SelectSingleNode("params");

                _keyName = paramsNode.SelectSingleNode("keyName").InnerText;

                // Upper-casing makes the command text case-insensitive; text matching no case also
                // leaves _commandType at Add.
                switch (actionNode.SelectSingleNode("command").InnerText.ToUpper())
                {
                    case "ADD":
                        _commandType = RegCommand.Add;
                        // For ADD, valueName and data are optional; a missing valueName makes
                        // Execute create only the key.
                        var xmlNode = paramsNode.SelectSingleNode("valueName");
                        _valueName = xmlNode?.InnerText;
                        _valueData = paramsNode.SelectSingleNode("data")?.InnerText;

                        // If the type element is missing, the null-conditional chain yields null
                        // and the default branch keeps REG_BINARY.
                        switch (paramsNode.SelectSingleNode("type")?.InnerText.ToUpper())
                        {
                            case "REG_BINARY":      _valueType = RegValueType.REG_BINARY;     break;
                            case "REG_DWORD":       _valueType = RegValueType.REG_DWORD;      break;
                            case "REG_SZ":          _valueType = RegValueType.REG_SZ;         break;
                            case "REG_MULTI_SZ":    _valueType = RegValueType.REG_MULTI_SZ;   break;
                            default:                break;
                        }
                        break;

                    case "DELETEKEY":
                        _commandType = RegCommand.DeleteKey;
                        break;

                    case "DELETEVALUE":
                        _commandType = RegCommand.DeleteValue;
                        _valueName = paramsNode.SelectSingleNode("valueName").InnerText;
                        break;

                    case "LOAD":
                        _commandType = RegCommand.Load;
                        // Environment variables in the hive path, such as %TEMP%, are expanded
                        // once, at construction, not when the step runs.
                        _fileName = Environment.ExpandEnvironmentVariables(paramsNode.SelectSingleNode("fileName").InnerText);
                        break;

                    case "UNLOAD":
                        _commandType = RegCommand.Unload;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"Creating {ActionType} action ({Name}) failed due to an error: {ex.Message}");
            }
        }

        /// <summary>
        /// A null Condition means the step declared none and always runs; a condition returning
        /// false logs SKIPPED and nothing is changed.
        /// </summary>
        public override void Execute(int timeout)
        {
            if (Condition != null && !Condition.AllowExecution())
            {
                Logger.WriteInfo($"SKIPPED\tCannot execute {ActionType} action: {Name}; Blocked by the defined condition.");
                return;
            }

            Logger.WriteInfo($"Execute {ActionType} action: {Name}");

            var mgr = new RegistryManager();
            switch (_commandType)
            {
                case RegCommand.Add:
                    try
                    {
                        // An empty or whitespace valueName counts as absent, so only the key is
                        // created.
                        if (string.IsNullOrWhiteSpace(_valueName))
                        {
                            // create the key.
                            mgr.CreateSubKey(_keyName);
                        }
                        else
                        {
                            // add the value at the key.
                            object value;
                            RegistryValueKind valueType;

                            // REG_SZ has no case of its own and is written as a string through the
                            // default branch.
                            switch (_valueType)
                            {
                                case RegValueType.REG_BINARY:
                                    // Binary data is hex text converted to bytes; a malformed
                                    // string throws here and is logged as FAILURE.
                                    value = StringToByteArray(_valueData);
                                    valueType = RegistryValueKind.Binary;
                                    break;
                                case RegValueType.REG_DWORD:
                                    // DWord and multi-string data are handed to SetValue as the
                                    // unconverted string from the template.
                                    value = _valueData;
                                    valueType = RegistryValueKind.DWord;
                                    break;
                                case RegValueType.REG_MULTI_SZ:
                                    value = _valueData;
                                    valueType = RegistryValueKind.MultiString;
                                    break;
                                default:
                                    value = _valueData;
                                    valueType = RegistryValueKind.String;
                                    break;
                            }

                            mgr.SetValue(_keyName, _valueName, value, valueType, true);
                        }

                        Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
                    }
                    break;

                case RegCommand.DeleteKey:
                    try
                    {
                        // DeleteSubKeyTree reports failure by returning false, which is logged
                        // with a fixed message instead of an exception text.
                        if (mgr.DeleteSubKeyTree(_keyName))
                        {
                            Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
                        }
                        else
                        {
                            const string msg = "Could not delete registry key.";
                            Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
                    }
                    break;

                case RegCommand.DeleteValue:
                    try
                    {
                        // A false return from DeleteValue is logged as FAILURE with its own fixed
                        // message.
                        if (mgr.DeleteValue(_keyName, _valueName))
                        {
                            Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
                        }
                        else
                        {
                            const string msg = "Could not delete registry value.";
                            Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
                    }
                    break;

                case RegCommand.Load:
                    try
                    {
                        // The hive file comes from _fileName, already expanded in the constructor,
                        // and the mount point from _keyName.
                        RegistryManager.Load(_fileName, _keyName);
                        Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
                    }
                    break;

                case RegCommand.Unload:
                    try
                    {
                        // Unload takes only _keyName; the constructor reads no other parameter for
                        // this command.
                        RegistryManager.Unload(_keyName);
                        Logger.WriteInfo("SUCCESS:\t" + Name + "\t" + Description + "\t");
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteInfo("FAILURE:\t" + Name + "\t" + Description + "\t" + ex.Message);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the string as consecutive two-character hexadecimal pairs, e.g. "0A1F" becomes {
        /// 0x0A, 0x1F }; upper- and lower-case digits both parse.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            // An odd length makes the last Substring throw ArgumentOutOfRangeException, a non-hex
            // pair throws FormatException, and a null string already throws at the Length read; an
            // empty string gives an empty array.
            for (int i = 0; i < NumberChars; i += 2) { bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16); }

            return bytes;
        }
    }
}
