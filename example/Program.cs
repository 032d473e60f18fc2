/*
 * Opens the table named by the first argument, prints its field names, then prints each record's
 * values on a line of their own.
 */
using System;
using Classmate;

cDBServer oServer = new();
if (!oServer.Open(args[0], "", true, true))
{
	Console.WriteLine("Cannot open " + args[0]);
	return;
}
// Field numbers start at 1 and run through FCount.
for (uint i = 1; i <= oServer.FCount; i++)
{
	Console.Write(oServer.FieldName(i) + " ");
}
for (oServer.GoTop(); !oServer.Eof; oServer.Skip(1))
{
	Console.WriteLine();
	for (uint i = 1; i <= oServer.FCount; i++)
	{
		Console.Write(oServer.FieldGet(i) + " ");
	}
}
Console.WriteLine();
oServer.Close();
