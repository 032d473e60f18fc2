// Stand-in for Advantage Database Server's RDDs: each reads the table as the X# stand-in's DBF driver does.
using DBF = XSharp.RT.Functions.DBF;

namespace Advantage
{
	public class ADSADT : DBF;
	public class AXDBFCDX : DBF;
	public class AXDBFNTX : DBF;
	public class AXDBFVFP : DBF;
	public class AXSQLADT : DBF;
	public class AXSQLCDX : DBF;
	public class AXSQLNTX : DBF;
	public class AXSQLVFP : DBF;
}
