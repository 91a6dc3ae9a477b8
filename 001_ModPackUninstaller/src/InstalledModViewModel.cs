/*
 * Wraps an InstalledMod for a bindable list, exposing its title, a hint built from its file count,
 * and a selection flag that raises PropertyChanged. Literal text is fetched from StringTable using
 * keys that BitMixer computes, and each such call is preceded by setting BitMixer.ThreadState.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ModPackUninstaller.Services;
using Codec;
using Strings;


namespace ModPackUninstaller;

public class InstalledModViewModel : INotifyPropertyChanged
{
    private readonly InstalledMod model;
    private bool isSelected = false;

    public InstalledMod Model => model;
    public string Title => model.Title;

    /// <summary>
    /// Recomputed on every read, so it follows the current Files.Count. The count comes first, then
    /// a literal from StringTable.
    /// </summary>
    public string Hint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            BitMixer.ThreadState = -1514623227 ^ BitMixer.SessionKey;
            int literalLength = BitMixer.MixIntRounds(-423262859, 64739191, 1378823461, -1514623227);
            BitMixer.ThreadState = 1380681571 ^ BitMixer.SessionKey;
            // The handler's literal length and hole count both come from BitMixer rather than
            // constants.
            var builder = new DefaultInterpolatedStringHandler(literalLength, BitMixer.MixInt(117590514, -332662588, 1739840340, 1380681571));
            builder.AppendFormatted(Model.Files.Count);
            BitMixer.ThreadState = 1211715083 ^ BitMixer.SessionKey;
            int key = BitMixer.MixIntWide(83102192, 1855722287, -1963778508, 1211715083);
            BitMixer.ThreadState = -1320851910 ^ BitMixer.SessionKey;
            builder.AppendLiteral(string.Intern(StringTable.mc11036e73b3ad8dd5261(key, BitMixer.MixInt(1978887591, 2008320813, 1569646348, -1320851910))));
            return builder.ToStringAndClear();
        }
    }
    public bool IsSelected
    {
        get => isSelected;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            // The new value is stored even with no subscribers; only the notification is skipped.
            isSelected = value;
            // The local copy keeps a subscriber that detaches after the null check from causing a
            // null call.
            PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler == null)
                return;
            BitMixer.ThreadState = 200584906 ^ BitMixer.SessionKey;
            int key = BitMixer.MixIntWide(-2134941115, 1337467547, -1764053059, 200584906);
            BitMixer.ThreadState = -1624092805 ^ BitMixer.SessionKey;
            handler(this, new PropertyChangedEventArgs(string.Intern(StringTable.mc11036e73b3ad8dd5261(key, BitMixer.MixIntRounds(-537575252, -409080177, 182050224, -1624092805)))));
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public InstalledModViewModel(InstalledMod model)
    {
        BitMixer.ThreadState = 705005005 ^ BitMixer.SessionKey;
        // Any nonzero mixed result starts the item selected.
        isSelected = BitMixer.MixIntRounds(1530225904, -1661709581, 1032481446, 705005005) != 0;
        this.model = model;
    }
}
