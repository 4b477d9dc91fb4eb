/*
 * Holds the open file's name and a status text that starts as "Ready", raising PropertyChanged
 * whenever either changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PDFX;

/// <summary>The open document's name and the short hint the status line shows.</summary>
public sealed class ReaderState : INotifyPropertyChanged
{
    string _fileName = "", _status = "Ready";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FileName { get => _fileName; set => Set(ref _fileName, value); }
    public string Status { get => _status; set => Set(ref _status, value); }

    void Set(ref string field, string value, [CallerMemberName] string name = "")
    {
        // An equal value raises nothing.
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
