/*
 * Turns the FTL declaration tree into CODESYS project objects through the exporter. The
 * constructor creates an FTL root folder and two global variable lists. One list holds the API
 * text plus tables of POU names, addresses and CRCs; the other holds the global variables. The
 * visit methods then export aliases, enums, ranges and functions as DUTs and POUs in that folder.
 * Each class hierarchy gets its own subfolder with a class-id enum, RTTI helper functions, struct
 * types and one extern function per method. Names listed in typesAndFunctions.preNames are skipped
 * at every step, and every generated function body only returns NOT_IMPLEMENTED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CSharpWrapperZalleviaTeachLanguage
{
    class CODESYSGenerationVisitor : FtlVisitor
    {
        /// <summary>
        /// When true, a derived class struct EXTENDS its base struct instead of repeating the
        /// inherited fields; see toCodesysClassStructs.
        /// </summary>
        public bool development_True { get; set; }
        public CODESYSExporter exporter { get; set; }
        /// <summary>
        /// GUID of the FTL folder that serves as the parent of every top-level object exported
        /// here; it is set in the constructor before anything else is exported.
        /// </summary>
        public Guid root { get; set; }
        public FtlTree typesAndFunctions { get; set; }

        private string lineBreak = "\n";

        /// <summary>
        /// The private tuples below pair an object name with its generated text and are handed
        /// straight to exporter.dut, exporter.pou or exporter.gvl.
        /// </summary>
        private struct classIDTuple
        {
            public string name { get; set; }
            public string dut { get; set; }
        }
        private struct rttiFunctionTuple
        {
            public string isAName { get; set; }
            public string isAFunctionItf { get; set; }
            public string isAFunctionBody { get; set; }
            public string instanceOfName { get; set; }
            public string instanceOfFunctionItf { get; set; }
            public string instanceOfFunctionBody { get; set; }
        }
        private struct classStructsTuple
        {
            public string className { get; set; }
            public string classDut { get; set; }
            public string noInitName { get; set; }
            public string noInitDut { get; set; }
        }
        private struct signatureTuple
        {
            public string name { get; set; }
            public string itf { get; set; }
            public string impl { get; set; }
        }
        private struct globalsTuple
        {
            public string name { get; set; }
            public string globals { get; set; }
        }

        public CODESYSGenerationVisitor(string api_text, FtlTree typesAndFunctions, CODESYSExporter exporter, bool development_True)
	    {
            this.development_True = development_True;
            this.typesAndFunctions = typesAndFunctions;
            this.exporter = exporter;
            // create root directory
            this.root = exporter.folder("FTL", new NodeItem { guid = CODESYSExporter.GUID_NULL });

            // The length counts every line break as two characters, matching the CR and LF that
            // $R$N stands for in the literal. For example, "A\nB" becomes "A\r\nB", so API_LEN_ is
            // 4. A "\n\r" pair counts as a single break.
            string api_text_LEN = Regex.Replace(api_text, @"(\n\r?)|(\r\n?)", "\r\n");
            // A dollar sign is doubled, and every kind of line break becomes the escape pair $R$N
            // so that the API text fits in one single-quoted literal.
            api_text = Regex.Replace(api_text.Replace("$", "$$"), @"(\n\r?)|(\r\n?)", @"$R$N");

            // create a GVL for APIs
            string api_txt = "";
            api_txt += "VAR_GLOBAL ";
            api_txt += "CONSTANT\n";
            // API_LEN_ sizes the STRING declared on the next line, so the decoded text fits
            // exactly.
            api_txt += $"    API_LEN_ : UDINT := {api_text_LEN.Length};\n";
            api_txt += $"    API_ : STRING(API_LEN_) := '";
            // Quotes become $' only after dollars were doubled, so the $ added here is not doubled
            // again.
            api_txt += api_text.Replace("'", "$'");
            api_txt += "';\n";

            api_txt += "\n";
            // Collects every class method in tree order; this one list and order drive the count
            // and all three arrays below.
            GetMethodVisitor getMethodVisitor = new GetMethodVisitor();
            typesAndFunctions.acceptAll(getMethodVisitor);

            // Only POUs outside preNames are counted. Methods are filtered by their owning class's
            // name, so all methods of a predefined class drop out together.
            int functionCounter = 0;
            int methodCounter = 0;
            for (int i = 0; i < getMethodVisitor.methods.Count; i++)
            {
                if (!typesAndFunctions.preNames.Contains(getMethodVisitor.methods[i].owner.name))
                {
                    methodCounter++;
                }
            }
            for (int i = 0; i < typesAndFunctions.functions.Count; i++)
            {
                if (!typesAndFunctions.preNames.Contains(typesAndFunctions.functions[i].signature.name))
                {
                    functionCounter++;
                }
            }

            // With no POUs the three arrays are left out entirely, since ARRAY[0..API_POU_COUNT_ -
            // 1] would have an upper bound of -1.
            if(methodCounter > 0 || functionCounter > 0) {
                api_txt += $"    API_POU_COUNT_ : UDINT := {(methodCounter + functionCounter).ToString()};{lineBreak}";
                api_txt += $"    API_POU_NAMES_ : ARRAY[0..API_POU_COUNT_ - 1] OF FTL_ID := [{lineBreak}";

                // write method names
                int counter = 0;
                for (int i = 0; i < getMethodVisitor.methods.Count; i++)
                {
                    if (!typesAndFunctions.preNames.Contains(getMethodVisitor.methods[i].owner.name))
                    {
                        api_txt += $@"       '{getCODESYSMethodName(getMethodVisitor.methods[i])}'";
                        // A method entry gets a comma unless it is the last method and no function
                        // follows. With two methods and one function, counter 0 gives 1 > 0 and
                        // counter 1 gives 1 == 1 with functions present, so both methods get
                        // commas. The function, at counter 0 of 1, gets none.
                        if ((methodCounter - 1) > counter || ((methodCounter - 1) == counter && functionCounter > 0))
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                // counter restarts because the function loop compares only against
                // functionCounter.
                counter  = 0;
                for (int i = 0; i < typesAndFunctions.functions.Count; i++)
                {
                    if (!typesAndFunctions.preNames.Contains(typesAndFunctions.functions[i].signature.name))
                    {
                        api_txt += $@"       '{getCODESYSFunctionName(typesAndFunctions.functions[i])}'";
                        if ((functionCounter - 1) > counter)
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                api_txt += $"   ];{lineBreak}";

                // write implementations
                api_txt += $"    API_POU_IMPLS_ : ARRAY[0..API_POU_COUNT_ - 1] OF POINTER TO BYTE := [{lineBreak}";
                // Addresses follow the same method-then-function order as the names, so index i of
                // the names, addresses and CRC arrays always describes the same POU.
                counter = 0;
                for (int i = 0; i < getMethodVisitor.methods.Count; i++)
                {
                    if(!typesAndFunctions.preNames.Contains(getMethodVisitor.methods[i].owner.name))
                    {
                        api_txt += string.Format("        ADR({0})", getCODESYSMethodName(getMethodVisitor.methods[i]));
                        if ((methodCounter - 1)  > counter || ((methodCounter - 1) == counter && functionCounter > 0))
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                counter = 0;
                for (int i = 0; i < typesAndFunctions.functions.Count; i++)
                {
                    if(!typesAndFunctions.preNames.Contains(typesAndFunctions.functions[i].signature.name))
                    {
                        api_txt += string.Format("        ADR({0})", getCODESYSFunctionName(typesAndFunctions.functions[i]));
                        if ((functionCounter - 1) > counter)
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                api_txt += $"   ];{lineBreak}";

                // write crcs
                api_txt += $"   API_POU_CRCS_ : ARRAY[0..API_POU_COUNT_ - 1] OF UDINT := [{lineBreak}";
                // The CRC entries use __CRC on each POU, in the same order and with the same comma
                // rule as the two arrays above.
                counter = 0;
                for (int i = 0; i < getMethodVisitor.methods.Count; i++)
                {
                    if(!typesAndFunctions.preNames.Contains(getMethodVisitor.methods[i].owner.name))
                    {
                        api_txt += $"       __CRC({getCODESYSMethodName(getMethodVisitor.methods[i])})";
                        if ((methodCounter - 1) > counter || ((methodCounter - 1) == counter && functionCounter > 0))
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                counter = 0;
                for (int i = 0; i < typesAndFunctions.functions.Count; i++)
                {
                    if(!typesAndFunctions.preNames.Contains(typesAndFunctions.functions[i].signature.name))
                    {
                        api_txt += $"       __CRC({getCODESYSFunctionName(typesAndFunctions.functions[i])})";
                        if ((functionCounter - 1) > counter)
                        {
                            api_txt += ",";
                        }
                        api_txt += $"{lineBreak}";
                        counter++;
                    }
                }
                api_txt += $"   ];{lineBreak}";
            }

            api_txt += $"END_VAR";
            // The API_ list is placed directly under the FTL root folder.
            exporter.gvl("API_", api_txt, new NodeItem { guid = this.root });

            // create a GVL for Globalvars
            globalsTuple globalStruct = getCODESYSGlobals(typesAndFunctions.globalVars);
            // Global variables go into a separate list here, which is why visitFtlGlobalVar below
            // does nothing.
            exporter.gvl(globalStruct.name, globalStruct.globals, new NodeItem { guid = this.root });
        }

        public override void visitFtlAlias(FtlAlias alias)
        {
            if (typesAndFunctions.preNames.Contains(alias.name)) return;

            string typeName = alias.aliasedType.name;
            // STRING is mapped to FTL_STRING, as in getCODESYSTypeSpec; other types keep their
            // name, e.g. alias Speed of INT gives "TYPE Speed : INT; END_TYPE".
            if (typeName == "STRING")
            {
                typeName = "FTL_STRING";
            }
            string aliasDut = "TYPE " + alias.name + " : " + typeName + "; END_TYPE"; 
            exporter.dut(alias.name, aliasDut, new NodeItem { guid = this.root });
        }
        
        public override void visitFtlClass(FtlClass astclass)
        {
            /* generate entities once per inheritence group */
            if (astclass.baseclass != null) return;

            /* first determine a name for the hierarchy */
            Guid folder = default;
            // folder and folderSet ensure the subfolder, class-id enum and RTTI functions are made
            // once per hierarchy. They are created at the first class in the group that is not in
            // preNames, and the folder is named after that class.
            bool folderSet = false;

            /* init list for recursion through the tree */
            List<FtlClass> classes = new List<FtlClass>() { astclass };
            // The list is the root followed by astclass.childs, so the root's structs and methods
            // are exported first.
            classes.AddRange(astclass.childs);

            foreach (FtlClass entry in classes) {
                
                // A skipped class gets no structs or method functions here, but it still appears
                // in the class-id enum and RTTI functions, which are built from the root.
                if(this.typesAndFunctions.preNames.Contains(entry.name)) {
                    continue;
                }

                /* build subdir for the inheritence tree once */
                if (!folderSet) {
                    folder = exporter.folder(entry.name, new NodeItem { guid = this.root });

                    /* build a enum for classids */
                    classIDTuple entryClassId = getCODESYSClassId(entry);
                    exporter.dut(entryClassId.name, entryClassId.dut, new NodeItem { guid = folder });

                    /* build a method that emulates DFTL isA() */
                    rttiFunctionTuple RTTIFunctions = this.toCodesysRTTIFunctions(entry);
                    exporter.pou(RTTIFunctions.isAName, RTTIFunctions.isAFunctionItf, RTTIFunctions.isAFunctionBody, new NodeItem { guid = folder });
                    
                    /* build a method that emulates DFTL instanceOf() */
                    exporter.pou(RTTIFunctions.instanceOfName, RTTIFunctions.instanceOfFunctionItf, RTTIFunctions.instanceOfFunctionBody, new NodeItem { guid = folder });

                    folderSet = true;
                }
                /* transform a class to a struct and enum pair */
                classStructsTuple entryClassStructs = this.toCodesysClassStructs(entry);

                // Each class yields two DUTs: an initialized alias under the class's own name, and
                // the bare struct named NAME_CLASS_ that the alias is based on.
                exporter.dut(entryClassStructs.className, entryClassStructs.classDut, new NodeItem { guid = folder });
                exporter.dut(entryClassStructs.noInitName, entryClassStructs.noInitDut, new NodeItem { guid = folder });

                /* transform class methods to standalone functions */
                foreach (FtlMethod method in entry.methods)
                {
                    // Each method becomes a standalone extern function, whose name and THIS_ input
                    // carry the owning class.
                    signatureTuple methodTuple = getCodesysMethod(method);
                    exporter.pou(methodTuple.name, methodTuple.itf, methodTuple.impl, new NodeItem { guid = folder });
                }
            }
        }

        public override void visitFtlEnum(FtlEnum astenum)
        {
            if (typesAndFunctions.preNames.Contains(astenum.name)) return;

            string enumDut = "";

            enumDut += "TYPE " + astenum.name + " : (\n";

            for (int i = 0; i < astenum.enumvalues.Count; i++)
            {
                // Every value is written with its explicit number; e.g. Red 0 and Green 1 give
                // "Red := 0," and "Green := 1", with no comma after the last value.
                enumDut += "    " + astenum.enumvalues[i].name + " := " + astenum.enumvalues[i].value.ToString();

                if (i < astenum.enumvalues.Count - 1)
                {
                    enumDut += ",";
                }

                enumDut += "\n";
            }

            // The enum is given DINT as its underlying type, e.g. ") DINT;" followed by END_TYPE.
            enumDut += ") DINT;\n";
            enumDut += "END_TYPE";

            exporter.dut(astenum.name, enumDut, new NodeItem { guid = this.root });
        }
        
        public override void visitFtlFunction(FtlFunction function)
        {
            if (typesAndFunctions.preNames.Contains(function.signature.name)) return;

            signatureTuple functionTuple = getCodesysFunction(function);
            exporter.pou(functionTuple.name, functionTuple.itf, functionTuple.impl, new NodeItem { guid = this.root });
        }
        
        public override void visitFtlRange(FtlRange range)
        {
            if(typesAndFunctions.preNames.Contains(range.name)) return;

            // Example: name Pct with bounds 0 and 10 gives "TYPE Pct : DINT(0..10); END_TYPE".
            string rangeDut = "TYPE " + range.name + " : DINT(" + range.min_value.ToString() + ".." + range.max_value.ToString() +"); END_TYPE";
            exporter.dut(range.name, rangeDut, new NodeItem { guid = this.root });
        }
        
        public override void visitFtlBaseType(FtlBaseType asttype)
        {
            
        } // nothing here

        #region string helpers

        private globalsTuple getCODESYSGlobals(List<FtlGlobalVar> globals)
        {
            string globalsString = "";

            // The 'symbol' attribute set to readwrite exposes these globals to the symbol
            // configuration, and 'linkalways' keeps the list linked even when nothing references
            // it.
            globalsString += "{attribute 'symbol' := 'readwrite'}" + lineBreak;
            globalsString += "{attribute 'linkalways'}" + lineBreak;
            globalsString += "VAR_GLOBAL" + lineBreak;

            foreach (var globVar in globals)
            {
                // Only global variables outside preNames are declared, each with its mapped
                // CODESYS type.
                if (typesAndFunctions.preNames.Contains(globVar.name)) continue;
                globalsString += string.Format("    {0} : {1};" + lineBreak, globVar.name, getCODESYSTypeSpec(globVar.type));
            }

            globalsString += "END_VAR";
            // The list is always named GLOBALS_, and the VAR_GLOBAL block is emitted even when it
            // holds no variables.
            globalsTuple globs = new globalsTuple { name = "GLOBALS_", globals = globalsString };
            return globs;
        }

        private string getCODESYSMethodName(FtlMethod method)
        {
            // Example: method move on class Robot gives "Robot_move_METHOD_". The same name is
            // used for the POU, its external_name and the entries in the API_ tables, so these
            // must stay in step.
            return method.owner.name + "_" + method.signature.name + "_METHOD_";
        }
        
        private string getCODESYSFunctionName(FtlFunction function)
        {
            // Example: function move gives "move_FUNCTION_".
            return function.signature.name + "_FUNCTION_";
        }
        
        private string getCODESYSTypeSpec(FtlType type)
        {
            string typeDecl = "";
            // The alias test comes before the base-type branch, so an alias always keeps its own
            // name instead of going through the STRING mapping.
            if (type is FtlAlias aliasType)
            {
                typeDecl = aliasType.name;
            }
            else if (type is FtlBaseType baseType)
            {
                if(baseType.name == "STRING")
                {
                    typeDecl = "FTL_STRING";
                } else
                {
                    typeDecl = baseType.name;
                }
            }
            else if (type is FtlReference referenceType)
            {
                // Nested references collapse into one, so a reference to a reference to INT gives
                // "REFERENCE TO INT".
                FtlType dereferencedType = referenceType;
                while (dereferencedType is FtlReference dereference)
                {
                    dereferencedType = dereference.referencedType;
                }
                typeDecl = String.Format("REFERENCE TO {0}", getCODESYSTypeSpec(dereferencedType));
            }
            else if (type is FtlArray arrayType)
            {
                // Array bounds are copied as given and the element type is mapped recursively,
                // e.g. "ARRAY[0..9] OF FTL_STRING".
                typeDecl = String.Format("ARRAY[{0}..{1}] OF {2}", arrayType.lowerBound, arrayType.upperBound, getCODESYSTypeSpec(arrayType.type));
            }
            // Any other kind of type yields an empty string.
            return typeDecl;
        }

        private classIDTuple getCODESYSClassId(FtlClass astclass) {
            
            FtlClass rootClass = astclass;
            
            /* ensure no other baseclass is hidden up the chain */
            while(rootClass.baseclass != null) {
                rootClass = rootClass.baseclass;
            }
            
            string enumIdName = $"{rootClass.name}_CLASSID_";

            string enumDut = "";
            // With 'qualified_only', values must be written as ENUM.VALUE, which is the form the
            // RTTI functions generate; 'strict' limits the enum to its declared values.
            enumDut += "{attribute 'qualified_only'}" + lineBreak;
            enumDut += "{attribute 'strict'}" + lineBreak;

            enumDut += $"TYPE {enumIdName} : (\n";
            
            // INVALID_ is listed first with value 0, and each class then adds its classID. For
            // example, Root 1 and Child 2 give "INVALID_ := 0", "Root := 1", "Child := 2".
            enumDut += $"    INVALID_ := 0";
            
            /* init list for recursion through the tree */
            List<FtlClass> classes = new List<FtlClass>() { rootClass };
            classes.AddRange(rootClass.childs);

            foreach(FtlClass entry in classes) {
                enumDut += $",{lineBreak}";
                enumDut += $"    {entry.name} := {entry.classID}";
            }
            enumDut += $"{lineBreak}) DINT;{lineBreak}";
            enumDut += "END_TYPE";

            classIDTuple enumIdTuple = new classIDTuple { name = enumIdName, dut = enumDut };
            return enumIdTuple;
        }

        private rttiFunctionTuple toCodesysRTTIFunctions(FtlClass astclass) {

            /* 
             * it should be okay to naively emulate RTTI with these methods, 
             * as class inheritence limits are determined by the codegenerator and
             * must not exceed the limits of the ftl language specification (which must be examined)
             */
            FtlClass rootClass = astclass;

            /* ensure no other baseclass is hidden up the chain */
            while (rootClass.baseclass != null) {
                rootClass = rootClass.baseclass;
            }

            // All RTTI names and the class-id enum type are derived from the root class's name, so
            // every class in the hierarchy shares one pair of functions.
            string enumIdName = rootClass.name;

            /* build implementation for __IS_A */
            string isAName = string.Format("{0}_IS_A_", enumIdName);
            string isAFunctionItf = string.Format("FUNCTION {0} : BOOL{1}", isAName, lineBreak);
            isAFunctionItf += "VAR_INPUT" + lineBreak;
            isAFunctionItf += string.Format("    DERIVED : {0}_CLASSID_;" + lineBreak, enumIdName);
            isAFunctionItf += string.Format("    BASE : {0}_CLASSID_;" + lineBreak, enumIdName);
            isAFunctionItf += "END_VAR";

            string isAFunctionBody = "CASE DERIVED OF" + lineBreak;
            
            /* init list for recursion through the tree */
            List<FtlClass> classes = new List<FtlClass>() { rootClass };
            classes.AddRange(rootClass.childs);

            // For each class, the BASE labels list the class itself and all of its ancestors. For
            // B extends A, the B branch lists A_CLASSID_.B and A_CLASSID_.A, and only those set
            // A_IS_A_ to TRUE. Any other pair matches no label, and nothing is assigned.
            foreach(FtlClass entry in classes) {
                isAFunctionBody += string.Format("{0}_CLASSID_.{1}:" + lineBreak, enumIdName, entry.name);
                isAFunctionBody += "    CASE BASE OF" + lineBreak;
                FtlClass currentClass = entry;
                while(currentClass != null) {
                    isAFunctionBody += string.Format("    {0}_CLASSID_.{1}",enumIdName, currentClass.name);
                    currentClass = currentClass.baseclass;
                    if(currentClass != null) {
                        isAFunctionBody += ",";
                    } else {
                        isAFunctionBody += ":";
                    }
                    isAFunctionBody += lineBreak;
                }
                isAFunctionBody += string.Format("        {0} := TRUE;" + lineBreak, isAName);
                isAFunctionBody += "    END_CASE" + lineBreak;
            }

            isAFunctionBody += "END_CASE";

            /* build implementation for __INSTANCEOF */
            string instanceOfName = string.Format("{0}_INSTANCEOF_", enumIdName);
            string instanceOfFunctionItf = string.Format("FUNCTION {0} : BOOL{1}", instanceOfName, lineBreak);
            instanceOfFunctionItf += "VAR_INPUT" + lineBreak;
            instanceOfFunctionItf += "    INSTANCE : POINTER TO BYTE;" + lineBreak;
            instanceOfFunctionItf += string.Format("    BASE : {0}_CLASSID_;" + lineBreak, enumIdName);
            instanceOfFunctionItf += "END_VAR" + lineBreak;
            instanceOfFunctionItf += "VAR" + lineBreak;
            // INST views the instance as the root class type to read CLASSID_. This works because
            // every class struct starts with CLASSID_, either declared directly or inherited from
            // the root through EXTENDS.
            instanceOfFunctionItf += string.Format("    INST : POINTER TO {0} := INSTANCE;" + lineBreak, enumIdName);
            instanceOfFunctionItf += "END_VAR";

            // A zero pointer skips the call, so no TRUE result is assigned.
            string instanceOfFunctionBody = "IF INST <> 0 THEN" + lineBreak;
            instanceOfFunctionBody += $"    {enumIdName}_INSTANCEOF_ := {enumIdName}_IS_A_(INST^.CLASSID_, base);" + lineBreak;
            instanceOfFunctionBody += "END_IF";

            rttiFunctionTuple methods = new rttiFunctionTuple { 
                isAName = isAName, 
                isAFunctionItf = isAFunctionItf, 
                isAFunctionBody = isAFunctionBody, 
                instanceOfName = instanceOfName,
                instanceOfFunctionItf = instanceOfFunctionItf,
                instanceOfFunctionBody = instanceOfFunctionBody
            };
            return methods;
        }

        private classStructsTuple toCodesysClassStructs(FtlClass astclass) {
            string classDut = "";
            string className = astclass.name + "_CLASS_";

            /* find the root class and 
             * make an FIFO of an inheritence tree we get in theory*/
            FtlClass rootClass = astclass;
            // The stack is filled from the class up to the root, and enumerating a Stack returns
            // its items last-in first. For C extends B extends A, the push order is C, B, A and
            // the fields come out in the order A, B, C.
            Stack<FtlClass> classInheritance = new Stack<FtlClass>();
            classInheritance.Push(astclass);

            while(rootClass.baseclass != null) {
                rootClass = rootClass.baseclass;
                if(rootClass != null) {
                    classInheritance.Push(rootClass);
                }
            }
            
            classDut += "TYPE " + className + " ";
            // With EXTENDS, the base struct already holds CLASSID_ and the inherited fields, so
            // the loop below adds only this class's own fields.
            if (astclass.baseclass != null && this.development_True) {
                classDut += "EXTENDS " + astclass.baseclass.name + "_CLASS_ : STRUCT" + lineBreak;
                // The stack is replaced by this class alone, because the base struct already
                // supplies the inherited fields.
                classInheritance = new Stack<FtlClass>(new[] { astclass });
            } else {
                classDut += ": STRUCT" + lineBreak;
                classDut += "    CLASSID_ : " + rootClass.name + "_CLASSID_;" + lineBreak;
            }

            /* emit your own fields and your inherits own fields */
            foreach (FtlClass entry in classInheritance) {
                for (int i = 0; i < entry.own_fields.Count; i++) {
                    // Each field is preceded by its offset as a comment, e.g. "(* +8 *)", followed
                    // by its declaration.
                    classDut += "    (* +" + entry.own_fields[i].offset.ToString() + " *)" + lineBreak;
                    classDut += "    " + entry.own_fields[i].name + " : " + getCODESYSTypeSpec(entry.own_fields[i].type) + ";" + lineBreak;
                }
            }

            classDut += "END_STRUCT" + lineBreak;
            classDut += "END_TYPE";

            /* in sp8 type aliases initializing contents is invalid */
            string classAliasDut = "{IF COMPILERVERSION(GE, '3.5.8.0')}{ELSE}" + lineBreak;
            classAliasDut += "{error 'Initialization of alias types is broken in Codesys versions lower than SP8. Please upgrade'}" + lineBreak;
            classAliasDut += "{END_IF}" + lineBreak;

            // Example: B under root A gives "TYPE B : B_CLASS_ := (CLASSID_ := A_CLASSID_.B);
            // END_TYPE", so every B value starts with its own class id.
            classAliasDut += "TYPE " + astclass.name + " : " + className + " := (CLASSID_ := " + rootClass.name + "_CLASSID_." + astclass.name + "); END_TYPE";

            // className and classDut carry the initialized alias, while the noInit pair carries
            // the bare struct; the caller exports both.
            classStructsTuple classStructs = new classStructsTuple { className = astclass.name, classDut = classAliasDut, noInitName = className, noInitDut = classDut };
            return classStructs;
        }

        private signatureTuple getCodesysMethod(FtlMethod method) {
            FtlClass c = method.owner;
            FtlSignature sig = method.signature;
            string methodName = getCODESYSMethodName(method);

            // Methods pass their owner so the function gets a THIS_ input; getCodesysFunction
            // passes null instead.
            return getCodesysExternImplementation(methodName, sig, c, method.codesysSigCRC);
        }

        private signatureTuple getCodesysFunction(FtlFunction function) {
            FtlSignature sig = function.signature;
            string functionName = getCODESYSFunctionName(function);

            return getCodesysExternImplementation(functionName, sig, null, function.codesysSigCRC);
        }

        private signatureTuple getCodesysExternImplementation(string name, FtlSignature signature, FtlClass owner, uint crc) {
            string methodsDuts = "";

            /* 
            0x01/(1<<0): Enable system call
            0x02/(1<<1): Acquire lock while system call
            0x04/(1<<2): Add first method argument as 'this' pointer
            */
            methodsDuts += "{attribute 'pou_flag':='1'} // Enable system call" + lineBreak;

            // external_name binds the POU to the same generated name that is listed in the API_
            // tables.
            methodsDuts += $"{{attribute 'external_name':='{name}'}}" + lineBreak;

            /* check if any argument has a view into error messages */
            bool has_arg_info = false;
            foreach (var arg in signature.arguments)
            {
                if (arg.has_arg_info)
                {
                    has_arg_info = arg.has_arg_info;
                }
            }

            /* CODESYS attributes are order sensitive, crc must be right before description */
            methodsDuts += $"(*{{attribute '$'$'crc':='{crc}'}}*){lineBreak}";

            // The function returns FTL_ERROR, and any FTL return value travels in the RESULT_
            // output instead.
            methodsDuts += "FUNCTION";
            methodsDuts += $" {name} : FTL_ERROR{lineBreak}";
            methodsDuts += "VAR_INPUT" + lineBreak;

            /* add generic interface mapping arguments */
            methodsDuts += "    USERDATA_ : POINTER TO BYTE;" + lineBreak;

            if (owner != null) {
                /* as written above pou_flag shall handle this, but this is not supported in otherwise supported controllers */
                methodsDuts += $"    THIS_ : POINTER TO {owner.name};" + lineBreak;
                // The first owner method with this signature name decides whether a
                // method_arg_info input is added.
                if (owner.methods.Where(m => m.signature.name == signature.name).ElementAt(0).has_method_arg_info) {
                    methodsDuts += $"    method_arg_info : FTL_ARG_INFO;" + lineBreak;
                }
            }

            /* add mandatory do variable flag */
            if (signature.is_do_allowed) {
                // HAS_DO_ is added only to DO-allowed signatures.
                methodsDuts += "    HAS_DO_ : BOOL;" + lineBreak;
            }

            methodsDuts += "END_VAR";

            /* add return type */
            if (signature.return_type != null)
            {
                methodsDuts += $"{lineBreak}VAR_OUTPUT" + lineBreak;
                methodsDuts += $"    RESULT_ : {getCODESYSTypeSpec(signature.return_type)};" + lineBreak;
                methodsDuts += "END_VAR";
            }

            /* add arguments */
            bool first = true;
            // Consecutive arguments with the same direction share one block, and a change of
            // direction closes it and opens a new one. For example, inputs a and b, output c and
            // input d give VAR_INPUT a b, then VAR_OUTPUT c, then VAR_INPUT d.
            ftl_public.ArgumentDirection prevDir = ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN;
            foreach (FtlArgument arg in signature.arguments)
            {
                if (first || prevDir != arg.direction)
                {
                    if (!first)
                    {
                        methodsDuts += $"{lineBreak}END_VAR";
                    }
                    if (arg.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN)
                    {
                        methodsDuts += $"{lineBreak}VAR_INPUT";
                    }
                    if (arg.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_IN_OUT)
                    {
                        methodsDuts += $"{lineBreak}VAR_IN_OUT";
                    }
                    if (arg.direction == ftl_public.ArgumentDirection.FTL_ARGUMENT_DIRECTION_OUT)
                    {
                        methodsDuts += $"{lineBreak}VAR_OUTPUT";
                    }

                    first = false;
                    prevDir = arg.direction;
                }
                methodsDuts += $"{lineBreak}    {arg.name} : {getCODESYSTypeSpec(arg.type)};";
            }
            // With no arguments, no block was opened and nothing needs closing.
            if (!first)
            {
                methodsDuts += $"{lineBreak}END_VAR";
            }

            /* add argument error message if preset */
            bool first_argument_info = false;
            // Every argument with info gets an extra input named after it, e.g. "speed_info :
            // FTL_ARG_INFO", and all such inputs share one trailing VAR_INPUT block.
            foreach (FtlArgument arg in signature.arguments) {
                if (arg.has_arg_info) {
                    if (!first_argument_info) {
                        methodsDuts += $"{lineBreak}VAR_INPUT";
                        first_argument_info = true;
                    }
                    methodsDuts += $"{lineBreak}    {arg.name + "_info"} : {"FTL_ARG_INFO"};";
                }
            }
            if (first_argument_info) {
                methodsDuts += $"{lineBreak}END_VAR";
            }

            /* implement the function */
            string methodImpl = "" + lineBreak;

            string identifier = signature.name;
            if (owner != null) {
                identifier = owner.name + "." + identifier;
            }

            methodImpl += $"{{warning '{identifier} not implemented'}}" + lineBreak;
            methodImpl += "" + lineBreak;
            // Every generated body reports NOT_IMPLEMENTED until it is filled in by hand.
            methodImpl += $"{name} := FTL_ERROR.NOT_IMPLEMENTED;";

            signatureTuple method = new signatureTuple { name = name, itf = methodsDuts, impl = methodImpl };
            return method;
        }

	#endregion

    /// <summary>
    /// Global variables are already exported by the constructor through getCODESYSGlobals, so this
    /// visit adds nothing.
    /// </summary>
    public override void visitFtlGlobalVar(FtlGlobalVar globalVar)
	{
	}
    }
}
