// Stand-in for the FluentCommandLineParser package (namespace Fclp), which no registry reachable
// here serves. Own code written from the program's calls, with only the members that it calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Fclp
{
    /// <summary>
    /// Parses "-t value" and "--TargetServer value"; a bool option given without a value is true,
    /// and an option that is not set up is ignored.
    /// </summary>
    public class FluentCommandLineParser
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();

        public IEnumerable<CommandLineOption> Options
        {
            get { return _options; }
        }

        public HelpCommandLineOption HelpOption { get; private set; }

        public CommandLineOption<T> Setup<T>(char pShortName, string pLongName)
        {
            var oOption = new CommandLineOption<T> { ShortName = pShortName, LongName = pLongName };
            _options.Add(oOption);
            return oOption;
        }

        public HelpCommandLineOption SetupHelp(params string[] pTriggers)
        {
            HelpOption = new HelpCommandLineOption();
            return HelpOption;
        }

        /// <summary>
        /// Hands each option's callback the value given, or its default where the option is absent;
        /// a Required option that is absent, or a value that does not convert, is an error.
        /// </summary>
        public CommandLineParserResult Parse(string[] pArgs)
        {
            var oGivenValues = new Dictionary<CommandLineOption, string>();
            for (int i = 0; i < pArgs.Length; i++)
            {
                if (!IsOptionName(pArgs[i]))
                {
                    continue;
                }
                string strName = pArgs[i];
                var oOption = strName.StartsWith("--")
                    ? _options.FirstOrDefault(o => o.LongName == strName.Substring(2))
                    : _options.FirstOrDefault(o => strName.Length == 2 && o.ShortName == strName[1]);
                string strValue = null;
                if (i + 1 < pArgs.Length && !IsOptionName(pArgs[i + 1]))
                {
                    strValue = pArgs[++i];
                }
                if (oOption != null)
                {
                    oGivenValues[oOption] = strValue;
                }
            }

            var oResult = new CommandLineParserResult();
            foreach (var oOption in _options)
            {
                string strValue;
                if (oGivenValues.TryGetValue(oOption, out strValue))
                {
                    if (!oOption.Bind(strValue))
                    {
                        oResult.Errors.Add($"{oOption.LongName}: invalid value '{strValue}'");
                    }
                }
                else if (oOption.IsRequired)
                {
                    oResult.Errors.Add($"{oOption.LongName}: required option missing");
                }
                else
                {
                    oOption.BindDefault();
                }
            }
            return oResult;
        }

        /// <summary>
        /// "-x" or "--Name"; a negative number is a value.
        /// </summary>
        private static bool IsOptionName(string pArg)
        {
            return pArg.Length > 1 && pArg[0] == '-' && !char.IsDigit(pArg[1]);
        }
    }

    public abstract class CommandLineOption
    {
        public char ShortName;
        public string LongName;
        public string Description;
        public bool IsRequired;

        internal abstract bool Bind(string pValue);

        internal abstract void BindDefault();
    }

    public class CommandLineOption<T> : CommandLineOption
    {
        private Action<T> _callback;
        private bool _hasDefault;
        private T _defaultValue;

        public CommandLineOption<T> Callback(Action<T> pCallback)
        {
            _callback = pCallback;
            return this;
        }

        public CommandLineOption<T> Required()
        {
            IsRequired = true;
            return this;
        }

        public CommandLineOption<T> SetDefault(T pValue)
        {
            _defaultValue = pValue;
            _hasDefault = true;
            return this;
        }

        public CommandLineOption<T> WithDescription(string pDescription)
        {
            Description = pDescription;
            return this;
        }

        /// <summary>
        /// Converts the value given and hands it to the callback; false when it does not convert.
        /// </summary>
        internal override bool Bind(string pValue)
        {
            if (pValue == null && typeof(T) == typeof(bool))
            {
                pValue = bool.TrueString;
            }
            T oValue;
            try
            {
                oValue = (T)Convert.ChangeType(pValue, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception oException) when (oException is FormatException || oException is InvalidCastException || oException is OverflowException)
            {
                return false;
            }
            if (oValue == null)
            {
                return false;
            }
            _callback?.Invoke(oValue);
            return true;
        }

        internal override void BindDefault()
        {
            if (_hasDefault)
            {
                _callback?.Invoke(_defaultValue);
            }
        }
    }

    public class HelpCommandLineOption
    {
        private Action<string> _callback;

        public HelpCommandLineOption Callback(Action<string> pCallback)
        {
            _callback = pCallback;
            return this;
        }

        /// <summary>
        /// Hands the callback one line for each option: short name, long name and description.
        /// </summary>
        public void ShowHelp(IEnumerable<CommandLineOption> pOptions)
        {
            var strHelpText = string.Join(Environment.NewLine,
                pOptions.Select(o => $"\t-{o.ShortName}, --{o.LongName}\t{o.Description}"));
            _callback?.Invoke(strHelpText);
        }
    }

    public class CommandLineParserResult
    {
        internal readonly List<string> Errors = new List<string>();

        public bool HasErrors
        {
            get { return Errors.Count > 0; }
        }

        /// <summary>
        /// Names each option in error.
        /// </summary>
        public string ErrorText
        {
            get { return string.Join("; ", Errors); }
        }
    }
}
