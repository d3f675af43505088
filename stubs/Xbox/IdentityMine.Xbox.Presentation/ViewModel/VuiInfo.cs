// Stand-in for the app framework's voice-command registry: the registered commands and the grammar (phrase to semantic value).
using System.Collections.Generic;
using System.Linq;

namespace IdentityMine.Xbox.Presentation.ViewModel
{
    /// <summary>
    /// Holds what the console's speech recognizer would listen for. Adding a command adds its
    /// DisplayText as a phrase for its SemanticValue; removing it drops the command and every
    /// phrase for that value.
    /// </summary>
    public class VuiInfo : ViewModelBase
    {
        private readonly Dictionary<VuiCommand, VuiCommandKind> _commands = new Dictionary<VuiCommand, VuiCommandKind>();
        private readonly List<KeyValuePair<string, string>> _grammar = new List<KeyValuePair<string, string>>();
        private bool _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; NotifyPropertyChanged("IsEnabled"); }
        }

        public void AddVuiCommand(VuiCommand command, VuiCommandKind kind)
        {
            if (command == null)
            {
                return;
            }

            _commands[command] = kind;
            if (!string.IsNullOrEmpty(command.DisplayText) && !_grammar.Any(g => g.Key == command.DisplayText && g.Value == command.SemanticValue))
            {
                _grammar.Add(new KeyValuePair<string, string>(command.DisplayText, command.SemanticValue));
            }
        }

        public void RemoveVuiCommand(VuiCommand command)
        {
            if (command == null)
            {
                return;
            }

            _commands.Remove(command);
            RemoveGrammarItem(command.SemanticValue);
        }

        public bool HasGrammarItem(string semanticValue)
        {
            return _grammar.Any(g => g.Value == semanticValue);
        }

        public void AddGrammarItem(string text, string semanticValue)
        {
            _grammar.Add(new KeyValuePair<string, string>(text, semanticValue));
        }

        public void RemoveGrammarItem(string semanticValue)
        {
            _grammar.RemoveAll(g => g.Value == semanticValue);
        }
    }
}
