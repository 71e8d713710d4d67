/*
 * Walks the FTL declaration tree and appends a plain-text description of the API to apiSourceText.
 * Aliases, enums and ranges become TYPE blocks, classes become CLASS blocks with public fields and
 * EXTERN methods, functions become FUNCTION EXTERN blocks and globals become VAR_GLOBAL EXTERN
 * blocks. Each visit only appends, so the text follows the order in which the caller visits nodes.
 * Methods and functions share resolveSignature for their header and arguments, and every field,
 * return and argument type is rendered through generateFTLTypeDesc.
 */
using CSharpWrapperZalleviaTeachLanguage;

namespace CSharpWrapperZalleviaTeachLanguage
{
    class APIGenerationVisitor : FtlVisitor
    {
        /// <summary>
        /// Nothing here clears this text, so visiting more nodes with the same instance adds to the
        /// earlier output.
        /// </summary>
        public string apiSourceText { get; set; } = "";

        public override void visitFtlAlias(FtlAlias alias)
	    {   
            apiSourceText += "TYPE";
            apiSourceText += "\n";

            apiSourceText += "\t";
            apiSourceText += alias.name;
            apiSourceText += " : ";
            // The aliased type is written by its bare name, not through generateFTLTypeDesc; e.g.
            // alias Speed of INT gives "TYPE", "\tSpeed : INT", "END_TYPE".
            apiSourceText += alias.aliasedType.name;
            apiSourceText += "\n";
            apiSourceText += "END_TYPE";
            apiSourceText += "\n";
        }

	    public override void visitFtlClass(FtlClass astclass)
	    {
            apiSourceText += "CLASS ";
            apiSourceText += astclass.name;
            if (astclass.baseclass != null)
            {
                apiSourceText += $" EXTENDS {astclass.baseclass.name}";
            }
            apiSourceText += "\n";

            // The VAR PUBLIC block appears only when the class declares fields of its own;
            // inherited fields are listed under the base class's block instead.
            if (astclass.own_fields.Count != 0)
            {
                apiSourceText += "\tVAR PUBLIC\n";
                foreach (FtlField field in astclass.own_fields)
                {
                    apiSourceText += $"\t\t{field.name} : {generateFTLTypeDesc(field.type)}\n";
                }
                apiSourceText += "\tEND_VAR\n";
            }

            if (astclass.methods.Count != 0)
            {
                foreach (FtlMethod method in astclass.methods)
                {
                    apiSourceText += "\tMETHOD EXTERN ";
                    // The literal marker "{arginfo}" goes between EXTERN and the signature when
                    // the method carries argument info.
                    if (method.has_method_arg_info) {
						apiSourceText += "{arginfo} ";
                    }
                    // resolveSignature writes the name line and the argument blocks, so END_METHOD
                    // must come after it.
                    resolveSignature(method.signature);
                    apiSourceText += "\tEND_METHOD\n";
                }
            }
			apiSourceText += "END_CLASS\n";
        }

	    public override void visitFtlEnum(FtlEnum astenum)
	    {
		    apiSourceText += "TYPE\n";
            apiSourceText += $"\t{astenum.name} : (";
            for (int i = 0; i < astenum.enumvalues.Count; i++)
            {
                apiSourceText += $"{astenum.enumvalues[i].name}";
                // Separators go between values only, so Red and Green give "(Red, Green)", and an
                // enum with no values gives "()".
                if (!(i == astenum.enumvalues.Count - 1))
                {
                    apiSourceText += ", ";
                }
            }
            apiSourceText += ")\n";
            apiSourceText += "END_TYPE\n";
        }

	    public override void visitFtlFunction(FtlFunction function)
	    {
            apiSourceText += "FUNCTION EXTERN ";
            resolveSignature(function.signature);
            apiSourceText += "END_FUNCTION\n";
        }

	    public override void visitFtlGlobalVar(FtlGlobalVar globalVar)
	    {
            apiSourceText += $"VAR_GLOBAL EXTERN\n";
            // Unlike the other blocks, the variable line has no tab indent and ends with a space
            // before the newline.
            apiSourceText += string.Format("{0} : {1} \n", globalVar.name, generateFTLTypeDesc(globalVar.type));
            apiSourceText += "END_VAR\n";
        }

	    public override void visitFtlRange(FtlRange range)
	    {
            apiSourceText += "TYPE\n";
            // Ranges are always typed DINT; e.g. min 0 and max 10 give "\tPct : DINT ( 0..10)".
            apiSourceText += $"\t{range.name} : DINT ( {range.min_value}..{range.max_value})\n";
            apiSourceText += "END_TYPE\n";
        }

	    /// <summary>
	    /// Base types produce no block; they only appear by name inside other declarations.
	    /// </summary>
	    public override void visitFtlBaseType(FtlBaseType asttype)
	    {
        }

        #region HelperFunctions

        private void resolveSignature(FtlSignature signature)
        {
            // DO-allowed signatures get the DO prefix ahead of the name, e.g. "DO move : BOOL".
            if (signature.is_do_allowed)
            {
                apiSourceText += "DO ";
            }
            apiSourceText += signature.name;
            if (signature.return_type != null)
            {
                apiSourceText += " : " + generateFTLTypeDesc(signature.return_type);
            }
            apiSourceText += "\n";
            // Every argument gets its own VAR_x ... END_VAR block, so three inputs produce three
            // separate VAR_INPUT blocks rather than one shared block.
            foreach (FtlArgument argument in signature.arguments)
            {
                if(argument.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN)
                {
                    apiSourceText += "\t\t VAR_INPUT\n";
                }
                if (argument.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN_OUT)
                {
                    apiSourceText += "\t\t VAR_IN_OUT\n";
                }
                if (argument.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_OUT)
                {
                    apiSourceText += "\t\t VAR_OUTPUT\n";
                }
                apiSourceText += $"\t\t\t{argument.name} : {generateFTLTypeDesc(argument.type)}";
                if (argument.has_arg_info)
                {
                    // The doubled braces in the interpolated string produce the literal text
                    // "{arginfo}" after the type.
                    apiSourceText += $" {{arginfo}}";
                }
                apiSourceText += "\n";
                apiSourceText += "\t\t END_VAR\n";
            }
        }

        /**
         * observes pointers and arrays
         */
        private string generateFTLTypeDesc(FtlType type)
        {
            // Any type that is not a base type, reference or array yields an empty string.
            string dataTypeName = "";
            // Aliases, enums, ranges and classes are base types and give their own name.
            if (type is FtlBaseType baseType)
            {
                dataTypeName = baseType.name;
            }
            else if (type is FtlReference ptrType)
            {
                // Recursion handles nesting; a reference to an array of INT gives "MAPTO
                // ARRAY[0..9] OF INT" for bounds 0 and 9.
                dataTypeName = "MAPTO " + generateFTLTypeDesc(ptrType.referencedType);
            }
            else if (type is FtlArray arrType)
            {
                dataTypeName += string.Format("ARRAY[{0}..{1}] OF {2}",
                    arrType.lowerBound, arrType.upperBound, generateFTLTypeDesc(arrType.type));
            }

            return dataTypeName;
        }

        #endregion
    }
}
