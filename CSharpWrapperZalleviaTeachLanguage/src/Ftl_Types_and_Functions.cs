/*
 * Describes declared types, functions and global variables as a tree that callers walk with a
 * visitor. FtlTree holds one list for each of these three kinds. acceptAll calls accept on each
 * element in turn, and each accept override calls the visit method for its own kind. FtlReference
 * and FtlArray send the call to visitHidden instead, which does nothing. Enums, classes, aliases
 * and ranges derive from FtlBaseType, so all of them fit in the types list.
 */
using System.Collections.Generic;

namespace CSharpWrapperZalleviaTeachLanguage
{
    /// <summary>
    /// A subclass implements one visit method per element kind. Setting breakVisiting to true
    /// inside any of them makes acceptAll return right after that element.
    /// </summary>
    public abstract class FtlVisitor
    {
        //Types
        public abstract void visitFtlBaseType(FtlBaseType type);
        public abstract void visitFtlEnum(FtlEnum thisenum);
        public abstract void visitFtlClass(FtlClass thisclass);
        public abstract void visitFtlAlias(FtlAlias alias);
        public abstract void visitFtlRange(FtlRange range);
        //Functions
        public abstract void visitFtlFunction(FtlFunction function);
        public abstract void visitFtlGlobalVar(FtlGlobalVar globalVar);
        //BreakIndicator
        public bool breakVisiting { get; set; }
        public FtlVisitor()
        {
            breakVisiting = false;
        }
        /// <summary>
        /// Has an empty body, so calling accept on a reference or array type reaches no visit
        /// method at all.
        /// </summary>
        internal void visitHidden() { }
    }

    public class FtlTree
    {
        public List<FtlBaseType> types { get; set; }
        public List<FtlFunction> functions { get; set; }
        public List<FtlGlobalVar> globalVars { get; set; }
        internal List<string> preNames = new List<string>();
        internal List<string> thisNames = new List<string>();
        public FtlTree()
        {
            types = new List<FtlBaseType>();
            functions = new List<FtlFunction>();
            globalVars = new List<FtlGlobalVar>();
        }
        /// <summary>
        /// Visits all types first, then all functions, then all global variables. For example, if a
        /// visitor sets breakVisiting while visiting the second type, the remaining types, every
        /// function and every global variable are skipped.
        /// </summary>
        public void acceptAll(FtlVisitor visitor)
        {
            // The flag is cleared first, so a visitor left stopped by an earlier walk still gets a
            // full walk this time.
            visitor.breakVisiting = false;
            // The FtlType loop variable accepts every entry, since all FtlBaseType subclasses
            // derive from it. Adding or removing list items from inside a visit method makes List
            // enumeration throw.
            foreach (FtlType type in types)
            {
                type.accept(visitor);
                if (visitor.breakVisiting) return;
            }
            foreach(FtlFunction function in functions)
            {
                function.accept(visitor);
                if (visitor.breakVisiting) return;
            }
            foreach(FtlGlobalVar gVar in globalVars)
            {
                gVar.accept(visitor);
                if (visitor.breakVisiting) return;
            }
        }
    }

    /// <summary>
    /// An element of the tree that a visitor can visit.
    /// </summary>
    public abstract class FtlElement
    {
        internal abstract void accept(FtlVisitor visitor);
    }

    public abstract class FtlType : FtlElement { }
    public class FtlBaseType : FtlType
    {
        public string name { get; set; }

        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlBaseType(this);
        }
    }
    /// <summary>
    /// accept is virtual, so an enum in the types list reaches visitFtlEnum rather than
    /// visitFtlBaseType. The same holds for classes, aliases and ranges.
    /// </summary>
    public class FtlEnum : FtlBaseType
    {
        //Constructor
        public FtlEnum()
        {
            enumvalues = new List<FtlEnumValue>();
        }

        //Properties
        public List<FtlEnumValue> enumvalues { get; set; }

        //Visitor
        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlEnum(this);
        }
    }
    public class FtlEnumValue
    {
        public string name { get; set; }
        public int value { get; set; }
    }

    /// <summary>
    /// baseclass and childs are set separately, and nothing here keeps a parent's childs list
    /// matched to its children's baseclass.
    /// </summary>
    public class FtlClass : FtlBaseType
    {
        //Constructor
        public FtlClass()
        {
            own_fields = new List<FtlField>();
            methods = new List<FtlMethod>();
            childs = new List<FtlClass>();
        }

        //Properties
        public FtlClass baseclass { get; set; }
        public List<FtlField> own_fields { get; set; }
        public List<FtlMethod> methods { get; set; }
        public List<FtlClass> childs { get; set; }
        internal int classID { get; set; }

        //Visitor
        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlClass(this);
        }
    }

    public class FtlAlias : FtlBaseType
    {
        //Properties
        public FtlBaseType aliasedType { get; set; }

        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlAlias(this);
        }
    }

    public class FtlRange : FtlBaseType
    {
        //Properties
        public int min_value { get; set; }
        /// <summary>
        /// Bounds are stored as given; nothing here checks that min_value is not above max_value.
        /// </summary>
        public int max_value { get; set; }

        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlRange(this);
        }
    }

    public class FtlField
    {
        //Properties
        public string name { get; set; }
        internal uint offset { get; set; }
        public FtlType type { get; set; }
    }

    public class FtlMethod
    {
        //Properites
        public FtlSignature signature { get; set; }
        public FtlClass owner { get; set; }
        public bool has_method_arg_info { get; set; }
        internal uint codesysSigCRC { get; set; }
    }

    public class FtlFunction : FtlElement
    {
        //Properties
        public FtlSignature signature { get; set; }
        internal uint codesysSigCRC { get; set; }

        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlFunction(this);
        }
    }

    public class FtlSignature
    {
        //Properties
        public string name { get; set; }
        public FtlType return_type { get; set; }
        public List<FtlArgument> arguments { get; set; }
        public bool is_do_allowed { get; set; }

        //Constructor
        public FtlSignature()
        {
            arguments = new List<FtlArgument>();
        }
    }

    public class FtlArgument
    {
        //Properties
        public ftl_public.ArgumentDirection direction { get; set; }
        public bool has_arg_info { get; set; }
        public string name { get; set; }
        public FtlType type { get; set; }
    }

    public class FtlGlobalVar : FtlElement
    {
        public string name { get; set; }
        public FtlType type { get; set; }

        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitFtlGlobalVar(this);
        }
    }

    /// <summary>
    /// Derives from FtlType but not from FtlBaseType, so it cannot be put in FtlTree.types. It
    /// appears only where a type is referenced, such as fields, arguments, variables or other
    /// arrays.
    /// </summary>
    public class FtlReference : FtlType
    {
        //Properties
        public FtlType referencedType { get; set; }
        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitHidden();
        }
    }

    /// <summary>
    /// Holds the element type plus the two bounds as given, with no check on their order. Like
    /// FtlReference, it is never reported to a visitor.
    /// </summary>
    public class FtlArray : FtlType
    {
        //Properties
        public FtlType type { get; set; }
        public int lowerBound { get; set; }
        public int upperBound { get; set; }
        internal override void accept(FtlVisitor visitor)
        {
            visitor.visitHidden();
        }
    }
}
