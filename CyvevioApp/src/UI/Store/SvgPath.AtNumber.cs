namespace Cyvevio.App.UI.Store;

internal static partial class SvgPath
{
    /// <summary>
    /// Z takes no arguments, so numbers that stand right after it belong to no command. They are
    /// skipped; otherwise the parse loop would repeat Z on them without ever advancing.
    /// </summary>
    static void AtNumber(ref ParseState state)
    {
        while (state.i < state.tokens.Count && state.tokens[state.i].Num is not null)
            state.i++;
    }
}
