/*
 * Writes timestamped messages to the console and, depending on a configured level, appends them to
 * a log file. The constructor reads the level, the file name and the folder from application
 * settings. It adds a trailing separator to the folder and creates it, so Log can join LoggingPath
 * and FileName by plain concatenation. Each Log call opens, appends to and closes the file, so no
 * handle is held between calls. A static helper reads one attribute from an element that an XPath
 * expression selects in an XmlDocument.
 */
using System;
using System.Linq;
using System.Xml;

namespace FenreRio
{
    /// <summary>
    /// The setting values "0", "1" and "2" map to these members in order.
    /// </summary>
    public enum LoggingLevel
    {
        LoggingOff,
        LogErrorsOnly,
        LogAll
    }

    public enum LoggingType
    {
        LogError,
        LogWarning,
        LogInfo,
        LogBreak
    }

    public class Logging
    {
        private LoggingLevel loggingLevel;
        public LoggingLevel LoggingLevelValue
        {
            get
            {
                return loggingLevel;
            }
            set
            {
                loggingLevel = value;
            }
        }

        private string loggingPath = "";
        public string LoggingPath
        {
            get
            {
                return loggingPath;
            }
            set
            {
                loggingPath = value;
            }
        }

        private string fileName;
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        public Logging()
            : base()
        {   
            string logLevel = Properties.Settings.Default.LoggingLevel;
            if (logLevel != null && logLevel.Length > 0 )
            {
                switch(logLevel)
                {
                    case "0":
                        this.LoggingLevelValue = LoggingLevel.LoggingOff;
                        break;
                    case "1":
                        this.LoggingLevelValue = LoggingLevel.LogErrorsOnly;
                        break;
                    case "2":
                        this.LoggingLevelValue = LoggingLevel.LogAll;
                        break;
                    // Any other value leaves loggingLevel at its default, LoggingOff, so messages
                    // go only to the console.
                    default: break;
                }
            }
            this.fileName = Properties.Settings.Default.LoggingFileName;
            string logPath = Properties.Settings.Default.LogFolder;
            // With an empty or missing folder setting, LoggingPath stays "" and the file name
            // resolves against the current working directory.
            if( logPath != null && logPath.Length > 0 )
            {
                this.LoggingPath = logPath;
                // For example, a folder C:\logs and a file name app.log combine to
                // C:\logs\app.log.
                if (!this.LoggingPath.EndsWith("\\"))
                {
                    this.loggingPath += "\\";
                }
                if (!System.IO.Directory.Exists(this.LoggingPath))
                {
                    System.IO.Directory.CreateDirectory(this.LoggingPath);
                }
            }
        }

        /// <summary>
        /// Returns "" when doc is null, when the path matches nothing or matches a non-element
        /// node, or when the attribute is absent. The path is evaluated relative to the document's
        /// root element.
        /// </summary>
        public static string GetElementAttributeValue(XmlDocument doc, string elementPath, string attributeName)
        {
            string attrValue = "";
            if (doc != null)
            {
                XmlNode node = doc.DocumentElement.SelectSingleNode(elementPath);
                if (node != null && node.NodeType == XmlNodeType.Element)
                {
                    XmlElement elem = (XmlElement)node;
                    attrValue = elem.GetAttribute(attributeName);
                }
            }
            return attrValue;
        }

        public static string GetTimeStamp()
        {
            DateTime dt = System.DateTime.Now;
            // The date and time formats follow the current culture, and the trailing space
            // separates the stamp from the label that Log adds.
            return dt.ToShortDateString() + "-" + dt.ToShortTimeString() + " ";
        }
        public void Log(LoggingType type, string message)
        {
            string output = GetTimeStamp();
            switch (type)
            {
                case LoggingType.LogError:
                    output = output + "Error: ";
                    output = output + message;
                    break;
                case LoggingType.LogWarning:
                    output = output + "Warning: ";
                    output = output + message;
                    break;
                case LoggingType.LogInfo:
                    output = output + "Information: ";
                    output = output + message;
                    break;
                case LoggingType.LogBreak:
                    // This replaces the timestamp as well, so WriteLine emits "\n" plus a line
                    // ending, giving a blank line.
                    output = "\n";
                    break;
                default:
                    break;
            }
            // Every message reaches the console before the level check, so LoggingOff silences
            // only the file, and LogErrorsOnly still lets errors and break lines through.
            Console.WriteLine(output);
            if (this.LoggingLevelValue == LoggingLevel.LoggingOff)
            {
                return;
            }
            else if( this.LoggingLevelValue == LoggingLevel.LogErrorsOnly )
            {
                if( type == LoggingType.LogInfo || type == LoggingType.LogWarning )
                {// skip logging of info or warning messages
                    return;
                }
            }
            try
            {
                // Append creates the file when it is missing. FileShare.None makes a concurrent
                // open fail, which lands in the catch and is reported on the console only.
                using (System.IO.FileStream outputStream = new System.IO.FileStream(this.LoggingPath + fileName, System.IO.FileMode.Append,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(outputStream))
                {
                    writer.WriteLine(output);
                    writer.Flush();
                    writer.Close();
                    outputStream.Close();
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("Error while trying to write to log file '" + this.fileName + "': " + exc.Message);
            }
        }
    }
}
