/*
 * Collects the methods of each visited class into the methods list, in visit order, and ignores
 * every other kind of node. CODESYSGenerationVisitor runs it over the whole tree with acceptAll
 * and uses this order for its name, address and CRC tables.
 */
using System.Collections.Generic;

namespace CSharpWrapperZalleviaTeachLanguage
{
    class GetMethodVisitor : FtlVisitor
    {
        public List<FtlMethod> methods { get; set; } = new List<FtlMethod>();

        public override void visitFtlAlias(FtlAlias alias)
        {
        }
		public override void visitFtlClass(FtlClass astclass)
        {
            foreach (var item in astclass.methods)
            {
                methods.Add(item);
            }
		}
        
	public override void visitFtlEnum(FtlEnum astenum)
        {
        }
		public override void visitFtlFunction(FtlFunction function)
        {
        }
        
	public override void visitFtlGlobalVar(FtlGlobalVar globalVar)
	{
	}
		public override void visitFtlRange(FtlRange range)
        {
        }
		
		public override void visitFtlBaseType(FtlBaseType asttype)
        {
        } // nothing here
    }
}
