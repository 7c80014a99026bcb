/*
 * Holds one language entry with a code, a name in that language, an English name and a
 * right-to-left flag, all of which can be changed after construction. Two entries are equal when
 * all four fields match, and the hash is built from the same four fields. ToString, Clone and
 * Deconstruct read those fields as well.
 */
using System.Runtime.CompilerServices;
using System.Text;
using App.Text;

namespace Accounts;

public sealed class LanguageInfo : IEquatable<LanguageInfo>
{
    private string code;
    private string nativeName;
    private string englishName;
    private bool isRightToLeft;
    public LanguageInfo(string code, string nativeName, string englishName, bool isRightToLeft = false)
    {
        this.code = code;
        this.nativeName = nativeName;
        this.englishName = englishName;
        this.isRightToLeft = isRightToLeft;
    }

    /// <summary>
    /// This is the constant typeof(LanguageInfo), so in the equality check it never tells two
    /// instances apart; it only seeds the hash.
    /// </summary>
    private Type EqualityContract => typeof(LanguageInfo);

    public string GetCode()
    {
        return code;
    }

    public void SetCode(string value)
    {
        code = value;
    }

    public string GetNativeName()
    {
        return nativeName;
    }

    public void SetNativeName(string value)
    {
        nativeName = value;
    }

    public string GetEnglishName()
    {
        return englishName;
    }

    public void SetEnglishName(string value)
    {
        englishName = value;
    }

    public bool GetIsRightToLeft()
    {
        return isRightToLeft;
    }

    public void SetIsRightToLeft(bool value)
    {
        isRightToLeft = value;
    }

    public override string ToString()
    {
        // The output is the two cached texts, then the members written by PrintMembers, then a
        // space and a closing brace; PrintMembers always returns true, so the space is always
        // there.
        StringBuilder builder = new StringBuilder().Append(StringTable.CachedText130()).Append(StringTable.CachedText69());
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // When little stack remains, this throws InsufficientExecutionStackException instead of
        // letting the stack overflow.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Each cached label is followed by the field's value, and the bool is appended as True or
        // False.
        builder.Append(StringTable.CachedText131()).Append(GetCode());
        builder.Append(StringTable.CachedText132()).Append(GetNativeName());
        builder.Append(StringTable.CachedText133()).Append(GetEnglishName());
        builder.Append(StringTable.CachedText134()).Append(GetIsRightToLeft());
        return true;
    }

    public static bool operator !=(LanguageInfo left, LanguageInfo right) => !(left == right);

    /// <summary>
    /// The reference check comes first, so two nulls are equal, and a null left side with a
    /// non-null right side gives false without calling Equals.
    /// </summary>
    public static bool operator ==(LanguageInfo left, LanguageInfo right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// The hash starts from the type's hash; for each field it multiplies the running value by
    /// -1521134295 and adds that field's hash. The default comparer hashes null strings without
    /// throwing.
    /// </summary>
    public override int GetHashCode() =>
        (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
             EqualityComparer<string>.Default.GetHashCode(code)) * -1521134295 +
            EqualityComparer<string>.Default.GetHashCode(nativeName)) * -1521134295 +
           EqualityComparer<string>.Default.GetHashCode(englishName)) * -1521134295 +
          EqualityComparer<bool>.Default.GetHashCode(isRightToLeft)));

    public override bool Equals(object? obj) => Equals(obj as LanguageInfo);

    /// <summary>
    /// Strings compare ordinally and case-sensitively, so codes that differ only in case are
    /// unequal; any object that is not a LanguageInfo arrives here as null and compares unequal.
    /// </summary>
    public bool Equals(LanguageInfo? other) =>
        ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract &&
                       EqualityComparer<string>.Default.Equals(code, other.code) &&
                       EqualityComparer<string>.Default.Equals(nativeName, other.nativeName) &&
                       EqualityComparer<string>.Default.Equals(englishName, other.englishName) &&
                       EqualityComparer<bool>.Default.Equals(isRightToLeft, other.isRightToLeft));

    public LanguageInfo Clone()
    {
        return new LanguageInfo(this);
    }

    /// <summary>
    /// All four fields are copied, so setters called on the clone leave the original unchanged.
    /// </summary>
    private LanguageInfo(LanguageInfo original)
    {
        code = original.code;
        nativeName = original.nativeName;
        englishName = original.englishName;
        isRightToLeft = original.isRightToLeft;
    }

    public void Deconstruct(out string code, out string nativeName, out string englishName, out bool isRightToLeft)
    {
        code = GetCode();
        nativeName = GetNativeName();
        englishName = GetEnglishName();
        isRightToLeft = GetIsRightToLeft();
    }
}
