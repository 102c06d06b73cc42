/*
 * Holds the Result codes returned by IStorage parameter reads and writes, plus the short string
 * tokens for node kinds, object and parameter flags, value types, formats, access modes and
 * attribute names. Most token classes are plain string constants, so values are compared as
 * strings.
 */
using System.Text.Json.Serialization;

namespace FENVINIX.Foundation;

public static class StorageDefinitions
{    
    /// <summary>
    /// PathOk is the only success value and is zero, so a default Result equals PathOk. All other
    /// values are failures, grouped by path, format, access and attribute.
    /// </summary>
    public enum Result
    {
        // success
        PathOk,
        
        // path failures
        PathReadOnly,
        PathWriteOnly,
        PathInvalidPath,
        
        // format failures
        InvalidFormat,
        InvalidFormatSyntax,
        InvalidValue,
        
        // access failures
        PathLocked,
        PathDisabled,
        PathConstant,
        PathReadWrite,
        InvalidAccess,

        // attribute failures
        PathNoSub,
        AttributeDisabled,
        ModelNotObject
    }

    /// <summary>
    /// Tokens naming what a node is: an object, parameter, array, command or event.
    /// </summary>
    public static class Kind
    {
        public const string Object      = "obj";
        public const string Parameter   = "param";
        public const string Array       = "array";
        public const string Command     = "command";
        public const string Event       = "event";
    }
    
    /// <summary>
    /// Hidden and NoSynchronize use the same tokens, "hid" and "nsyn", as the parameter flags of
    /// the same names.
    /// </summary>
    public static class ObjectFlags
    {
        public const string Atomic          = "atomic";
        public const string Hidden          = "hid";
        public const string NoSynchronize   = "nsyn";
    }
    
    /// <summary>
    /// Value type names for parameters, all in lower case, with ByteArray written with an
    /// underscore.
    /// </summary>
    public static class ParameterType
    {
        public const string String      = "string";
        public const string Boolean     = "boolean";
        public const string Integer     = "integer";
        public const string Float       = "float";
        public const string Enum        = "enum";
        public const string Block       = "block";
        public const string DString     = "dstring";
        public const string ByteArray   = "byte_array";
    }

    /// <summary>
    /// String has the same token, "string", as ParameterType.String, so a bare "string" could be
    /// either a type or a format.
    /// </summary>
    public static class ParameterFormat
    {
        public const string Normalized  = "norm";
        public const string Number      = "number";
        public const string String      = "string";
        public const string Variant     = "variant";
    }
    
    /// <summary>
    /// Access tokens of one or two letters. Constant is the only single-letter one.
    /// </summary>
    public static class ParameterAccess
    {
        public const string Constant    = "c";
        public const string ReadOnly    = "ro";
        public const string ReadWrite   = "rw";
        public const string WriteOnly   = "wo";
    }
    
    /// <summary>
    /// Short parameter flag tokens. Hidden and NoSynchronize match the object flag tokens, and
    /// PollSubscription is written as "poll".
    /// </summary>
    public static class ParameterFlags
    {
        public const string Disabled        = "dis";
        public const string Metric          = "met";
        public const string NotStoredInPresets = "nsip";
        public const string NoSubscribe     = "nsub";
        public const string NoSynchronize   = "nsyn";
        public const string NoLinking       = "nlnk";
        public const string PollSubscription = "poll";
        public const string NoValueOptimize = "nvo";
        public const string Standard        = "std";
        public const string Unique          = "uni";
        public const string Locked          = "lock";
        public const string Hidden          = "hid";
    }

    /// <summary>
    /// Every attribute name begins with a dot, for example ".value" or ".min". Kind, Access, Flags
    /// and Type share their names with the token classes above.
    /// </summary>
    public static class Attribute
    {
        public const string Access      = ".access";
        public const string Arguments   = ".arguments";
        public const string Class       = ".class";   
        public const string Default     = ".default";
        public const string Value       = ".value";
        public const string DisplayOrder = ".displayorder";
        public const string Dynamic     = ".dynamic";
        public const string Enums       = ".enums";
        public const string Flags       = ".flags";
        public const string Items       = ".items";
        public const string Kind        = ".kind";
        public const string Max         = ".max";
        public const string Metadata    = ".metadata";
        public const string Min         = ".min";
        public const string Name        = ".name";
        public const string Optional    = ".optional";
        public const string Prototype   = ".prototype";
        public const string Scale       = ".scale";
        public const string Scope       = ".scope";
        public const string Size        = ".size";
        public const string Type        = ".type";
        public const string Units       = ".units";
    }
}
