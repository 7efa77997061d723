/*
 * Keeps the program's settings as string key/value pairs in the appSettings section of the
 * executable's .config file, and hands out one shared instance. The constructor opens that file
 * into a static Configuration object. When the section has no entries at all, it fills the section
 * with defaults and saves it at once. Each property reads or writes one key in that in-memory
 * object, and most setters first pass the value through ValidateString, which silently drops empty
 * input. Changes stay in memory until saveCredentials writes the whole file back.
 */
using System;
using System.Linq;
using System.Configuration;
using System.IO;
namespace EvdeRex
{
    /// <summary>
    /// The constructor is public alongside getInstance, but every instance reads and writes the
    /// same static ConfigFile. Each construction reopens the file into that field, so unsaved
    /// changes made through an earlier instance are lost.
    /// </summary>
    public class CfgManager
    {
        /// <summary>
        /// Returns true when the value fails validation, so callers write only on false. Validation
        /// requires at least 1 character with no forbidden characters, so an empty string (and a
        /// null, which the validator treats as having no length) is rejected.
        /// </summary>
        private bool ValidateString(String Value)
        {
            // No upper length limit, so a connection string or a multi-entry schedule list can be stored.
            System.Configuration.StringValidator validator = new System.Configuration.StringValidator(1, int.MaxValue, "");
            // StringValidator.Validate reports failure by throwing rather than by returning a
            // value, so the result is taken from whether an exception occurs.
            try
            {
                // For example, "" is shorter than the minimum of 1 and throws, while "8686" passes
                // and execution falls through to the false return.
                validator.Validate(Value);
            }
            catch (System.Exception)
            {
                // Any exception type counts as invalid input, so the setter skips the write
                // without raising an error.
                return true;
            }
            // False means valid, which is the case where the calling setter writes.
            return false;
        }
        /// <summary>
        /// The instance is built by the static field initializer before the type is first used. The
        /// first call here therefore opens the config file and may write defaults, and an exception
        /// during that construction surfaces as a TypeInitializationException.
        /// </summary>
        public static CfgManager getInstance()
        {
            return cfgInstance;
        }

        /// <summary>
        /// Like most properties here, the getter indexes the key without a null check, so the key
        /// must exist in the file. The indexer yields null for a missing key, and reading Value
        /// from it then throws. Values come back as raw strings, and parsing into numbers or
        /// addresses is left to callers.
        /// </summary>
        public String ListenIP
        {
            get
            {
                return ConfigFile.AppSettings.Settings["LISTEN_IP"].Value;
            }
            set
            {
                // The write happens only when ValidateString returns false, that is, when the
                // value has at least one character. An empty or null value leaves the stored
                // setting unchanged with no error, and the setter assigns only to an existing key
                // and never adds one.
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["LISTEN_IP"].Value = value;
                }
            }
        }
        /// <summary>
        /// Only length is checked, so non-numeric text such as "abc" is stored as a port without
        /// complaint.
        /// </summary>
        public String ListenPort
        {
            get
            {
                return ConfigFile.AppSettings.Settings["LISTEN_PORT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["LISTEN_PORT"].Value = value;
                }
            }
        }
        public String MulticastIP
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MULTICAST_IP"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MULTICAST_IP"].Value = value;
                }
            }
        }
        public String MulticastPort
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MULTICAST_PORT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MULTICAST_PORT"].Value = value;
                }
            }
        }
        public String MDHubIP
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MDHUB_IP"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MDHUB_IP"].Value = value;
                }
            }
        }
        public String MDHubPort
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MDHUB_PORT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MDHUB_PORT"].Value = value;
                }
            }
        }

        public String NewMultiCast_IP
        {
            get
            {
                return ConfigFile.AppSettings.Settings["NewMultiCast_IP"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["NewMultiCast_IP"].Value = value;
                }
            }
        }
        public String NewMultiCast_Port
        {
            get
            {
                return ConfigFile.AppSettings.Settings["NewMultiCast_Port"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["NewMultiCast_Port"].Value = value;
                }
            }
        }
        public String SendBulkCnt
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SEND_BULK_CNT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SEND_BULK_CNT"].Value = value;
                }
            }
        }
        public String SendWarningCnt
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SEND_WARN_CNT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SEND_WARN_CNT"].Value = value;
                }
            }
        }


        public String MaxConnectionCnt
        {
            get
            {
                return ConfigFile.AppSettings.Settings["Max_Connection_Cnt"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["Max_Connection_Cnt"].Value = value;
                }
            }
        }

        /// <summary>
        /// The default text "1M" carries a unit suffix, so whoever parses this value must handle
        /// more than plain digits.
        /// </summary>
        public String SendBufferSize
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SendBufferSize"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SendBufferSize"].Value = value;
                }
            }
        }

        public String SendThreadCnt
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SendThread_Cnt"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SendThread_Cnt"].Value = value;
                }
            }
        }

        public String SendThreadPriority
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SendThread_Priority"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SendThread_Priority"].Value = value;
                }
            }
        }
        /// <summary>
        /// An absent key counts as allowed: the getter returns true when the key is missing.
        /// </summary>
        public bool CanSubAll
        {
            get
            {
                // The comparison goes through ToUpper, so "yes", "Yes" and "YES" all give true,
                // and any other text, including "", gives false.
                return ConfigFile.AppSettings.Settings["CanSubAll"] == null || ConfigFile.AppSettings.Settings["CanSubAll"].Value.ToUpper() == "YES";
            }
            set
            {
                // When absent, the key is first added as "No" so the indexer below finds an
                // element to assign, and it is then overwritten. The stored text is always exactly
                // "Yes" or "No".
                if ((from a in ConfigFile.AppSettings.Settings.AllKeys where a == "CanSubAll" select a).Count() == 0)
                    ConfigFile.AppSettings.Settings.Add(new KeyValueConfigurationElement("CanSubAll", "No"));
                if (value)
                    ConfigFile.AppSettings.Settings["CanSubAll"].Value = "Yes";
                else
                    ConfigFile.AppSettings.Settings["CanSubAll"].Value = "No";
            }
        }
        public String SendInterval
        {
            get
            {
                // SendInterval is not among the written defaults, so reading falls back to "" and
                // setting it adds the key.
                if (ConfigFile.AppSettings.Settings["SendInterval"] != null)
                    return ConfigFile.AppSettings.Settings["SendInterval"].Value;
                return "";
            }
            set
            {
                // Validation runs before the key is added, so an empty value neither creates nor
                // changes the entry.
                if (!ValidateString(value))
                {
                    // The key is added when absent so that the assignment on the next statement
                    // has an element to write to.
                    if (ConfigFile.AppSettings.Settings["SendInterval"] == null)
                        ConfigFile.AppSettings.Settings.Add("SendInterval", value);
                    ConfigFile.AppSettings.Settings["SendInterval"].Value = value;
                }
            }
        }

        /// <summary>
        /// This property is read-only, and its default is the opposite of CanSubAll: a missing key
        /// gives false, and only text equal to "YES" ignoring case gives true.
        /// </summary>
        public bool LogOutData
        {
            get
            {
                return ConfigFile.AppSettings.Settings["LogOutData"] != null && ConfigFile.AppSettings.Settings["LogOutData"].Value.ToUpper() == "YES";
            }
         }
        public String DBShare
        {
            get
            {
                return ConfigFile.AppSettings.Settings["DBShare"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["DBShare"].Value = value;
                }
            }
        }
        public String SqlGetContracts
        {
            get
            {
                return ConfigFile.AppSettings.Settings["SQL_GET_CONTRACTS"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["SQL_GET_CONTRACTS"].Value = value;
                }
            }
        }
        public String randomUpperBound
        {
            get
            {
                return ConfigFile.AppSettings.Settings["RANDOM_UPPER_BOUND"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["RANDOM_UPPER_BOUND"].Value = value;
                }
            }
        }
        public String isCMEDirect
        {
            get
            {
                return ConfigFile.AppSettings.Settings["IS_CME_DIRECT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["IS_CME_DIRECT"].Value = value;
                }
            }
        }
        /// <summary>
        /// Returns "" when the key is missing, and a freshly written file also holds "" here, so
        /// callers see the same value in both cases.
        /// </summary>
        public String redirectSub2
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["REDIRECT_SUB2"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["REDIRECT_SUB2"].Value;
            }
            set
            {
                // The setter can never clear this value, because ValidateString rejects "". Once a
                // non-empty value is set, only editing the file brings back the empty default.
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["REDIRECT_SUB2"].Value = value;
                }
            }
        }
        public String redirectSub2Bak
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["REDIRECT_SUB2BAK"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["REDIRECT_SUB2BAK"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["REDIRECT_SUB2BAK"].Value = value;
                }
            }
        }
        public String MailServerName
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MAIL_SERVER_NAME"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MAIL_SERVER_NAME"].Value = value;
                }
            }
        }
        public String MailFrom
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MAIL_FROM"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MAIL_FROM"].Value = value;
                }
            }
        }
        public String MailTo
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MAIL_TO"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MAIL_TO"].Value = value;
                }
            }
        }
        public String MailSubject
        {
            get
            {
                return ConfigFile.AppSettings.Settings["MAIL_SUBJECT"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MAIL_SUBJECT"].Value = value;
                }
            }
        }
        /// <summary>
        /// The fallback "5" for a missing key is the same as the value the constructor writes.
        /// </summary>
        public String GetDayDataHour
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["GetDayDataHour"] == null)
                    return "5";
                return ConfigFile.AppSettings.Settings["GetDayDataHour"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["GetDayDataHour"].Value = value;
                }
            }
        }
        /// <summary>
        /// The fallback "5" applies only when the key is absent. A file created by the constructor
        /// holds "", which is returned as is.
        /// </summary>
        public String ReloadSettlePrx
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["RELOAD_SETTLE_PRX"] == null)
                    return "5";
                return ConfigFile.AppSettings.Settings["RELOAD_SETTLE_PRX"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["RELOAD_SETTLE_PRX"].Value = value;
                }
            }
        }
        /// <summary>
        /// The fallback "300" is the same as the written default, so an absent key and a fresh file
        /// read alike.
        /// </summary>
        public String StockPushIntervalSec
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["StockPushIntervalSec"] == null)
                    return "300";
                return ConfigFile.AppSettings.Settings["StockPushIntervalSec"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["StockPushIntervalSec"].Value = value;
                }
            }
        }
        /// <summary>
        /// Keys are matched against the exact text in the file. Changing a key string here leaves
        /// existing values unread, and guarded getters like this one then silently return their
        /// fallback.
        /// </summary>
        public String AppDesciption
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["AppDesciption"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["AppDesciption"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["AppDesciption"].Value = value;
                }
            }
        }
        public String AutoStart
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["AutoStart"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["AutoStart"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["AutoStart"].Value = value;
                }
            }
        }
        public String TargetProductCode
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["TargetProductCode"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["TargetProductCode"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["TargetProductCode"].Value = value;
                }
            }
        }

        public String FilterExchangeNo
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["FilterExchangeNo"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["FilterExchangeNo"].Value;
            }
            set
            {
                // This setter skips ValidateString, so empty or long values are stored.
                // FilterExchangeNo is never written as a default, so the key is added while absent.
                if (ConfigFile.AppSettings.Settings["FilterExchangeNo"] == null)
                    ConfigFile.AppSettings.Settings.Add("FilterExchangeNo", value);
                ConfigFile.AppSettings.Settings["FilterExchangeNo"].Value = value;
            }
        }

       


        /// <summary>
        /// Returns the raw text, or "Yes" when the key is absent. Unlike CanSubAll, it does not
        /// turn the text into a bool, so callers compare the text themselves.
        /// </summary>
        public String IsSaveDestinationIPTrace
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["IsSaveDestinationIPTrace"] == null)
                    return "Yes";
                return ConfigFile.AppSettings.Settings["IsSaveDestinationIPTrace"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["IsSaveDestinationIPTrace"].Value = value;
                }
            }
        }

        /// <summary>
        /// The fallback "No" for a missing key is the same as the written default.
        /// </summary>
        public String IsSaveActiveOption
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["IsSaveActiveOption"] == null)
                    return "No";
                return ConfigFile.AppSettings.Settings["IsSaveActiveOption"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["IsSaveActiveOption"].Value = value;
                }
            }
        }

        

        /// <summary>
        /// Returns "" when the key is absent, while a file created by the constructor gets a
        /// three-entry list in the format described there.
        /// </summary>
        public String BeforeStockOpenTime
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["BeforeStockOpenTime"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["BeforeStockOpenTime"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["BeforeStockOpenTime"].Value = value;
                }
            }
        }
        /// <summary>
        /// The fallback "6000" is the same as the written default.
        /// </summary>
        public String PinBufferCnt
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["PinBufferCnt"] == null)
                    return "6000";
                return ConfigFile.AppSettings.Settings["PinBufferCnt"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["PinBufferCnt"].Value = value;
                }
            }
        }


        /// <summary>
        /// A missing key reads as "No", the same text a fresh file holds.
        /// </summary>
        public String DoRightCheck
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["DoRightCheck"] == null)
                    return "No";
                return ConfigFile.AppSettings.Settings["DoRightCheck"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["DoRightCheck"].Value = value;
                }
            }
        }

        /// <summary>
        /// Returns "" when the key is absent, whereas a fresh file is given a non-empty default, so
        /// an empty result means the key was removed from an existing file.
        /// </summary>
        public String AuthServerIP
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["AuthServerIP"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["AuthServerIP"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["AuthServerIP"].Value = value;
                }
            }
        }
        public String AuthServerPort
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["AuthServerPort"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["AuthServerPort"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["AuthServerPort"].Value = value;
                }
            }
        }
        /// <summary>
        /// In the default text, the value is a ';'-separated list, and each entry is two fields
        /// joined by ':'. Returns "" when the key is absent.
        /// </summary>
        public String FutrueFeeCheckExchg
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["FutrueFeeCheckExchg"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["FutrueFeeCheckExchg"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["FutrueFeeCheckExchg"].Value = value;
                }
            }
        }

        public String FutrueForbiddenExchg
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["FutrueForbiddenExchg"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["FutrueForbiddenExchg"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["FutrueForbiddenExchg"].Value = value;
                }
            }
        }

        /// <summary>
        /// In the default text, this holds ';'-separated entries whose second field, after ':', is
        /// a signed whole number such as -60 or -120.
        /// </summary>
        public String MondayStartTimeSpecial
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["MondayStartTimeSpecial"] == null)
                    return "";
                return ConfigFile.AppSettings.Settings["MondayStartTimeSpecial"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["MondayStartTimeSpecial"].Value = value;
                }
            }
        }

        /// <summary>
        /// The fallback "10" differs from the "15" written to a fresh file. A file created by the
        /// constructor reads 15, and only a file that lacks the key reads 10.
        /// </summary>
        public String TradeDateOffsetMinute
        {
            get
            {
                if (ConfigFile.AppSettings.Settings["TradeDateOffsetMinute"] == null)
                    return "10";
                return ConfigFile.AppSettings.Settings["TradeDateOffsetMinute"].Value;
            }
            set
            {
                if (!ValidateString(value))
                {
                    ConfigFile.AppSettings.Settings["TradeDateOffsetMinute"].Value = value;
                }
            }
        }

        
        /// <summary>
        /// Writes the whole configuration, including every key changed through any setter, not only
        /// credentials. Until this runs, setter changes exist only in memory. The catch rethrows
        /// the same exception, so write errors reach the caller.
        /// </summary>
        public void saveCredentials()
        {
            try
            {
                // Save the configuration file.
                ConfigFile.Save();
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public CfgManager()
        {
            string configFilePath;
            // Element 0 of the command-line arguments is the program's own path as it was
            // launched.
            string appName = System.Environment.GetCommandLineArgs()[0];
            // Path.Combine returns the second path unchanged when it is already absolute, so a
            // full program path is used as is. A relative one is resolved against the current
            // directory rather than the program's folder.
            configFilePath = Path.Combine(System.Environment.CurrentDirectory, appName);
            // OpenExeConfiguration opens the given path with ".config" appended. When that file
            // does not exist yet, the appSettings section comes back empty, and the block below
            // writes the defaults.
            ConfigFile = ConfigurationManager.OpenExeConfiguration(configFilePath);
            
            // Defaults are written only when the section has no entries at all. A file with even
            // one key gets none of them, so every key the unguarded getters read must already be
            // present in such a file.
            if (ConfigFile.AppSettings.Settings.Count == 0)
            {
                ConfigFile.AppSettings.Settings.Add("LISTEN_IP", "192.168.1.11");
                ConfigFile.AppSettings.Settings.Add("LISTEN_PORT", "8686");
                ConfigFile.AppSettings.Settings.Add("MULTICAST_IP", "225.0.0.1");
                ConfigFile.AppSettings.Settings.Add("MULTICAST_PORT", "9800");
                ConfigFile.AppSettings.Settings.Add("NewMultiCast_IP", "225.0.0.2");
                ConfigFile.AppSettings.Settings.Add("NewMultiCast_Port", "9801");
                ConfigFile.AppSettings.Settings.Add("MDHUB_IP", "127.0.0.1");
                ConfigFile.AppSettings.Settings.Add("MDHUB_PORT", "9900");
                ConfigFile.AppSettings.Settings.Add("Max_Connection_Cnt", "1000");
                ConfigFile.AppSettings.Settings.Add("SendBufferSize", "1M");
                ConfigFile.AppSettings.Settings.Add("SendThread_Cnt", "1");
                ConfigFile.AppSettings.Settings.Add("SendThread_Priority", "0");
                ConfigFile.AppSettings.Settings.Add("SEND_BULK_CNT", "8");

                ConfigFile.AppSettings.Settings.Add("SEND_WARN_CNT", "5000");
                // No login is built in: the operator adds the database account to this value.
                ConfigFile.AppSettings.Settings.Add("DBShare", "Server=192.168.1.225;initial catalog=ForeignShare;Enlist=false;Min Pool Size=1;Max Pool Size=1");
                ConfigFile.AppSettings.Settings.Add("SQL_GET_CONTRACTS", "NO_OPT");
                ConfigFile.AppSettings.Settings.Add("RANDOM_UPPER_BOUND", "100");
                ConfigFile.AppSettings.Settings.Add("IS_CME_DIRECT", "No");
                ConfigFile.AppSettings.Settings.Add("GetDayDataHour", "5");
                // Written as "", a value the setters themselves reject, so these keys can start
                // empty but cannot be emptied again through the properties.
                ConfigFile.AppSettings.Settings.Add("REDIRECT_SUB2", "");
                ConfigFile.AppSettings.Settings.Add("REDIRECT_SUB2BAK", "");
                ConfigFile.AppSettings.Settings.Add("MAIL_SERVER_NAME", "smtp.tradingfirm.example");
                // The operator puts the account's password after the colon.
                ConfigFile.AppSettings.Settings.Add("MAIL_FROM", "itsupport@tradingfirm.example:");
                ConfigFile.AppSettings.Settings.Add("MAIL_TO", "operator@tradingfirm.example");
                ConfigFile.AppSettings.Settings.Add("MAIL_SUBJECT", "Market Sub2 server warning");
                // Written empty, so its getter's fallback of "5" never applies to a file this
                // constructor creates.
                ConfigFile.AppSettings.Settings.Add("RELOAD_SETTLE_PRX", "");
                ConfigFile.AppSettings.Settings.Add("AppDesciption", "hello");
                ConfigFile.AppSettings.Settings.Add("AutoStart", "No");
                ConfigFile.AppSettings.Settings.Add("StockPushIntervalSec", "300");
                ConfigFile.AppSettings.Settings.Add("TargetProductCode", "");
                ConfigFile.AppSettings.Settings.Add("IsSaveDestinationIPTrace", "Yes");
                ConfigFile.AppSettings.Settings.Add("IsSaveActiveOption", "No");
                // Entries are separated by ';' and the fields within an entry by ','.
                ConfigFile.AppSettings.Settings.Add("BeforeStockOpenTime", ".KR,200,7:55:00;.US,201,21:25:00;.HK,202,8:55:00");
                ConfigFile.AppSettings.Settings.Add("PinBufferCnt", "6000");
                ConfigFile.AppSettings.Settings.Add("DoRightCheck", "No");
                ConfigFile.AppSettings.Settings.Add("AuthServerIP", "192.168.1.1");
                ConfigFile.AppSettings.Settings.Add("AuthServerPort", "9831");
                // Stored verbatim as one string, and splitting it into entries is left to the code
                // that reads it.
                ConfigFile.AppSettings.Settings.Add("FutrueFeeCheckExchg", "GC:CME_COMEX;CL:CME_NYMEX;6E:CME;CT:ICE_US;BRN:ICE_EC;L-Z:ICE_EF;HSI:HKEX;FDAX:XEurex");
                ConfigFile.AppSettings.Settings.Add("FutrueForbiddenExchg", "");
				ConfigFile.AppSettings.Settings.Add("MondayStartTimeSpecial", "OQD:-60;BRN:-120;BM:-120;GM:-120;TM:-120;DX:-60");

                ConfigFile.AppSettings.Settings.Add("TradeDateOffsetMinute", "15");

                // Saved immediately so the defaults persist on disk even if saveCredentials is
                // never called.
                ConfigFile.Save();
            }
        }

        

        /// <summary>
        /// Static initializers run in textual order, and this one runs before ConfigFile's
        /// declaration. Because ConfigFile has no initializer, the constructor's assignment stands.
        /// Adding an initializer to ConfigFile would run after this line and replace the opened
        /// configuration.
        /// </summary>
        static CfgManager cfgInstance = new CfgManager();
        /// <summary>
        /// This field is static and shared by every CfgManager instance, and it is assigned only in
        /// the constructor.
        /// </summary>
        private static System.Configuration.Configuration ConfigFile;
    }
}
