/*
 * Exception types raised while parsing, checking, loading, saving and running scripts, each of
 * which only builds a readable message from its arguments. Most take a context object or script
 * that does not appear in the message text.
 */
using System;
using ExprParser;

namespace StmParser
{
    public class RefFileNotFound : Exception
    {
        /// <summary>
        /// The file name is quoted exactly as given, not resolved to a full path.
        /// </summary>
        public RefFileNotFound(object context, string fname) : base($"File \"{fname}\" not found") { }
    }

    public class DuplicateLabelNameException : Exception
    {
        public DuplicateLabelNameException(object context, string lbl) : base($"Label \"{lbl}\" is defined twice") { }
    }

    public class CannotOverrideConstException : Exception
    {
        public CannotOverrideConstException(object context) : base("Cannot override a constant") { }
    }

    public class ConflictingVarTypesException : Exception
    {
        public ConflictingVarTypesException(object context) : base("Variable is defined with two types") { }
    }

    public class CannotOverrideReadonlyException : Exception
    {
        public CannotOverrideReadonlyException(object context) : base("Cannot override a readonly variable outside its file") { }
    }

    public class WrongConstTypeException : Exception
    {
        public WrongConstTypeException(object context) : base("Constant is neither a number nor text") { }
    }

    public class CannotExecInLibModeException : Exception
    {
        public CannotExecInLibModeException(object context) : base("Cannot execute a script in lib mode") { }
    }

    public class EntryPointNotFoundException : Exception
    {
        /// <summary>
        /// With no label the message is generic. With one, such as "lib#x", it reads Label "lib#x"
        /// not found, and FindBlock passes the label text it failed to resolve.
        /// </summary>
        public EntryPointNotFoundException(object context, string lbl = null) : base(lbl == null ? "Entry point not found" : $"Label \"{lbl}\" not found") { }
    }

    public class CanOnlyStartFromStartPosException : Exception
    {
        public CanOnlyStartFromStartPosException(object context) : base("Script can only start from a start position") { }
    }

    public class CannotSerializeInExecModeException : Exception
    {
        public CannotSerializeInExecModeException(object context) : base("Cannot save a script that is not in lib mode") { }
    }

    public class InsufficientStmParamCount : Exception
    {
        /// <summary>
        /// The message states count - 1, so a count of 3 reads "needs 2 parameter(s)". par is
        /// joined with spaces to show the statement as written.
        /// </summary>
        public InsufficientStmParamCount(Script scr, int count, string[] par) : base($"\"{string.Join(" ", par)}\" needs {count - 1} parameter(s)") { }
    }

    public class InvalidCompNameException : Exception
    {
        public InvalidCompNameException(Script scr, string name) : base($"Invalid comparison \"{name}\"") { }
    }

    public class InvalidComprTException : Exception
    {
        /// <summary>
        /// Reports a raw comparison byte; the valid codes are the comprT values 1, 2 and 3.
        /// </summary>
        public InvalidComprTException(byte b) : base($"Invalid comparison code {b}") { }
    }

    public class InvalidSleepLengthException : Exception
    {
        public InvalidSleepLengthException(Script scr, int l) : base($"Invalid sleep length {l}") { }
    }

    public class ConstExprExpectedException : Exception
    {
        /// <summary>
        /// Only the source text appears in the message; the expression argument is not used.
        /// </summary>
        public ConstExprExpectedException(string text, OptExprBase e) : base($"Constant expression expected: {text}") { }
    }

    public class InvalidVarTypeException : Exception
    {
        public InvalidVarTypeException(object context, string type) : base($"Invalid variable type \"{type}\"") { }
    }

    public class InvalidUseOfConstDefException : Exception
    {
        public InvalidUseOfConstDefException(object context) : base("Invalid use of const, expected const=expression") { }
    }

    public class InvalidVarAccessTypeException : Exception
    {
        public InvalidVarAccessTypeException(object context, string type) : base($"Invalid variable access type \"{type}\"") { }
    }

    public class InvalidStmNameException : Exception
    {
        /// <summary>
        /// ExprStm passes the first word of the statement text as the name when the line is not a
        /// valid assignment.
        /// </summary>
        public InvalidStmNameException(StmBlock bl, string name) : base($"Unknown statement \"{name}\"") { }
    }

    public class NotIntegerValueException : Exception
    {
        /// <summary>
        /// Formats the number with Script.NumberFormat, the same format ObjToStr uses, so the value
        /// looks as output would show it.
        /// </summary>
        public NotIntegerValueException(Script scr, double n) : base($"{n.ToString(Script.NumberFormat)} is not a whole number") { }
    }
}
