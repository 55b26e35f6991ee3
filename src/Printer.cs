/*
 * Writes console text either plainly, with a foreground colour per FormattingType, or as
 * HTML-encoded span and div elements when Mode is Html. PrinterMessageBuilder records a sequence
 * of items (text lines, list items, and list and section open and close markers), each tagged with
 * the formatting type current when it was added. It keeps at most one list and one section open,
 * and it writes nothing until Print replays the items through a Printer. In Html mode the replay
 * emits tags; otherwise it prints coloured lines and puts a dashed rule after each closed section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace ADXShell
{
    public class Printer
    {
        public enum PrintMode
        {
            Default,
            Html
        }

        public Printer()
        {
            // Plain text is the default; callers set Mode to Html to get markup instead.
            Mode = PrintMode.Default;
        }

        public PrintMode Mode { get; set; }

        /// <summary>
        /// In Html mode this wraps the encoded text in a span whose class is the lowercase
        /// formatting name, e.g. Warning with "a&lt;b" gives &lt;span
        /// class="warning"&gt;a&amp;lt;b&lt;/span&gt;. With dontFormat, or in Default mode, the
        /// text is returned unchanged, so callers passing dontFormat must supply their own encoded
        /// markup.
        /// </summary>
        private string FormatText(FormattingType formatting, string text, bool dontFormat = false)
        {
            if (!dontFormat)
                if (Mode == PrintMode.Html)
                    text = "<span class=\"" + formatting.ToString().ToLowerInvariant() + "\">" + HttpUtility.HtmlEncode(text) + "</span>";

            return text;
        }

        /// <summary>
        /// Works the same way as FormatText, but uses a div so the output forms a block.
        /// </summary>
        private string FormatLine(FormattingType formatting, string text, bool dontFormat = false)
        {
            if (!dontFormat)
                if (Mode == PrintMode.Html)
                    text = "<div class=\"" + formatting.ToString().ToLowerInvariant() + "\">" + HttpUtility.HtmlEncode(text) + "</div>";

            return text;
        }

        /// <summary>
        /// Message and any unlisted value both map to white.
        /// </summary>
        private static ConsoleColor GetColor(FormattingType formatting)
        {
            switch (formatting)
            {
                case FormattingType.Error:
                    return ConsoleColor.Red;
                case FormattingType.Success:
                    return ConsoleColor.Green;
                case FormattingType.Warning:
                    return ConsoleColor.Yellow;
                case FormattingType.Message:
                    return ConsoleColor.White;
                default:
                    return ConsoleColor.White;
            }
        }

        /// <summary>
        /// The colour is reset after writing so it does not carry over into later output; in Html
        /// mode the colour is still set around the markup.
        /// </summary>
        private void PrintLineIn(FormattingType formatting, string text, bool dontFormat = false)
        {
            Console.ForegroundColor = GetColor(formatting);
            Console.WriteLine(FormatLine(formatting, text, dontFormat));
            Console.ResetColor();
        }

        private void PrintIn(FormattingType formatting, string text, bool dontFormat = false)
        {
            Console.ForegroundColor = GetColor(formatting);
            Console.Write(FormatText(formatting, text, dontFormat));
            Console.ResetColor();
        }

        /// <summary>Print a message.</summary>
        public void PrintLine(string text, bool dontFormat = false)
        {
            // Plain messages leave the console colour untouched rather than forcing white.
            Console.WriteLine(FormatLine(FormattingType.Message, text, dontFormat));
        }

        /// <summary>Print a message.</summary>
        public void Print(string text, bool dontFormat = false)
        {
            Console.Write(FormatText(FormattingType.Message, text, dontFormat));
        }

        /// <summary>Print a success message in green.</summary>
        public void PrintSuccessLine(string text, bool dontFormat = false)
        {
            PrintLineIn(FormattingType.Success, text, dontFormat);
        }

        /// <summary>Print a success message in green.</summary>
        public void PrintSuccess(string text, bool dontFormat = false)
        {
            PrintIn(FormattingType.Success, text, dontFormat);
        }

        /// <summary>Print an error message in red.</summary>
        public void PrintErrorLine(string text, bool dontFormat = false)
        {
            PrintLineIn(FormattingType.Error, text, dontFormat);
        }

        /// <summary>Print an error message in red.</summary>
        public void PrintError(string text, bool dontFormat = false)
        {
            PrintIn(FormattingType.Error, text, dontFormat);
        }

        /// <summary>Print a warning message in yellow.</summary>
        public void PrintWarningLine(string text, bool dontFormat = false)
        {
            PrintLineIn(FormattingType.Warning, text, dontFormat);
        }

        /// <summary>Print a warning message in yellow.</summary>
        public void PrintWarning(string text, bool dontFormat = false)
        {
            PrintIn(FormattingType.Warning, text, dontFormat);
        }
    }

    /// <summary>
    /// Members are lowercased into CSS class names by Printer and PrinterMessageBuilder, so
    /// renaming one changes the generated class attribute.
    /// </summary>
    public enum FormattingType
    {
        Message,
        Success,
        Warning,
        Error
    }

    public class PrinterMessageBuilder
    {
        /// <summary>
        /// Formatting is captured when the item is added, so closing or opening a section later
        /// does not recolour earlier items.
        /// </summary>
        private class PrinterMessageItem
        {
            public PrinterMessageItem(MessageItemType type, FormattingType formattingType, string text)
            {
                Type = type;
                FormattingType = formattingType;
                Message = text;
            }

            public MessageItemType Type { get; private set; }

            public FormattingType FormattingType { get; private set; }

            public string Message { get; private set; }
        }

        /// <summary>
        /// Only Text and ListItem carry text; the open and close values are structural markers
        /// recorded with an empty message.
        /// </summary>
        private enum MessageItemType
        {
            Text,

            OpenList, CloseList,
            ListItem,

            OpenSection, CloseSection
        }

        private readonly Printer _printer;
        /// <summary>
        /// Outside any section this is Message, the enum's default value.
        /// </summary>
        private FormattingType _currentFormattingType;
        /// <summary>
        /// These two flags let each opening call implicitly close whatever is still open, so
        /// nothing nests.
        /// </summary>
        private bool _isSectionOpened;
        private bool _isListOpened;
        /// <summary>
        /// Items are kept in call order; Print does not clear this list, so a second Print call
        /// repeats the same output.
        /// </summary>
        private readonly IList<PrinterMessageItem> _messageItems = new List<PrinterMessageItem>();

        public PrinterMessageBuilder(Printer printer)
        {
            _printer = printer;
        }

        #region Sections
        /// <summary>
        /// An open list is closed before the open section, keeping list markers inside their
        /// section. For example, OpenErrorSection followed by OpenWarningSection records
        /// OpenSection(Error), CloseSection(Error), OpenSection(Warning).
        /// </summary>
        private void OpenSection(FormattingType formattingType)
        {
            if (_isListOpened)
                CloseList();
            if (_isSectionOpened)
                CloseSection();

            _isSectionOpened = true;
            _currentFormattingType = formattingType;
            _messageItems.Add(new PrinterMessageItem(MessageItemType.OpenSection, _currentFormattingType, ""));
        }

        public void OpenErrorSection()
        {
            OpenSection(FormattingType.Error);
        }

        public void OpenSuccessSection()
        {
            OpenSection(FormattingType.Success);
        }

        public void OpenWarningSection()
        {
            OpenSection(FormattingType.Warning);
        }

        /// <summary>
        /// Any open list is closed first. The close marker takes the section's formatting before
        /// that formatting is reset, so an error section's closing rule or tag survives non-verbose
        /// filtering.
        /// </summary>
        public void CloseSection()
        {
            if (_isListOpened)
                CloseList();

            _messageItems.Add(new PrinterMessageItem(MessageItemType.CloseSection, _currentFormattingType, ""));
            // Items added after this point, outside any section, are tagged Message.
            _currentFormattingType = FormattingType.Message;
            _isSectionOpened = false;
        }
        #endregion

        #region Lists
        /// <summary>
        /// Reopening while a list is open closes the old list first, so lists never nest.
        /// </summary>
        public void OpenList()
        {
            if (_isListOpened)
                CloseList();

            _messageItems.Add(new PrinterMessageItem(MessageItemType.OpenList, _currentFormattingType, ""));
            _isListOpened = true;
        }

        public void CloseList()
        {
            _messageItems.Add(new PrinterMessageItem(MessageItemType.CloseList, _currentFormattingType, ""));
            _isListOpened = false;
        }
        #endregion

        #region Controls Methods
        /// <summary>
        /// The list opens automatically, so consecutive AddListItem calls share one list.
        /// </summary>
        public void AddListItem(string text)
        {
            if (!_isListOpened)
                OpenList();

            _messageItems.Add(new PrinterMessageItem(MessageItemType.ListItem, _currentFormattingType, text));
        }

        /// <summary>
        /// A plain line ends any open list, so it follows the list instead of appearing inside it.
        /// </summary>
        public void AddLine(string text)
        {
            if (_isListOpened)
                CloseList();

            _messageItems.Add(new PrinterMessageItem(MessageItemType.Text, _currentFormattingType, text));
        }
        #endregion

        public void Print(bool verbose)
        {
            // An empty builder prints nothing at all, not even the trailing blank line.
            if (_messageItems.Count == 0)
                return;

            // Non-verbose output keeps only items tagged Error, which are the contents and markers
            // of error sections. Items outside sections are tagged Message and are dropped too.
            foreach (PrinterMessageItem item in _messageItems.Where(item => verbose || item.FormattingType == FormattingType.Error))
            {
                if (_printer.Mode == Printer.PrintMode.Html)
                    PrintAsHtml(item);
                else
                    PrintAsDefault(item);
            }

            // The blank line ends the whole message in both modes.
            _printer.PrintLine("");
        }

        private void PrintAsDefault(PrinterMessageItem item)
        {
            // Plain output has no visible start for sections or lists, so list items come out as
            // ordinary coloured lines.
            if (item.Type == MessageItemType.OpenSection || item.Type == MessageItemType.OpenList || item.Type == MessageItemType.CloseList)
                return;
            if (item.Type == MessageItemType.CloseSection)
            {
                // A closed section becomes a blank line followed by a dashed separator.
                _printer.PrintLine("");
                _printer.PrintLine("----------------------------------------------------------------------------------------------------------------------------------------------------");
                return;
            }

            switch (item.FormattingType)
            {
                case FormattingType.Message:
                    _printer.PrintLine(item.Message);
                    break;

                case FormattingType.Success:
                    _printer.PrintSuccessLine(item.Message);
                    break;

                case FormattingType.Warning:
                    _printer.PrintWarningLine(item.Message);
                    break;

                case FormattingType.Error:
                    _printer.PrintErrorLine(item.Message);
                    break;

                default:
                    _printer.PrintLine(item.Message);
                    break;
            }
        }

        /// <summary>
        /// Each item becomes one line. Tags are passed with dontFormat so Printer neither wraps nor
        /// encodes them again; a section opens as, for example, &lt;section class="error"&gt;.
        /// </summary>
        private void PrintAsHtml(PrinterMessageItem item)
        {
            string typeName = item.FormattingType.ToString().ToLowerInvariant();

            switch (item.Type)
            {
                case MessageItemType.OpenSection:
                    _printer.PrintLine("<section class=\"" + typeName + "\">", true);
                    break;

                case MessageItemType.CloseSection:
                    _printer.PrintLine("</section>", true);
                    break;

                case MessageItemType.OpenList:
                    _printer.PrintLine("<ul>", true);
                    break;

                case MessageItemType.CloseList:
                    _printer.PrintLine("</ul>", true);
                    break;

                case MessageItemType.ListItem:
                    // The text is encoded here because dontFormat bypasses Printer's own encoding.
                    _printer.PrintLine("<li>" + HttpUtility.HtmlEncode(item.Message) + "</li>", true);
                    break;

                case MessageItemType.Text:
                    // A pre element keeps the message's whitespace, and its class matches the
                    // section's formatting.
                    _printer.PrintLine("<pre class=\"" + typeName + "\">" + HttpUtility.HtmlEncode(item.Message) + "</pre>", true);
                    break;

                default:
                    _printer.PrintLine("<pre class=\"" + typeName + "\">" + HttpUtility.HtmlEncode(item.Message) + "</pre>", true);
                    break;
            }
        }
    }
}
