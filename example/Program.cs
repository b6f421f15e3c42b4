// Example of ClientDll. Arguments: server IP, port, flag. Prints the connect state and each
// message received, sends each input line "TYPE TEXT", and calls Fint at end of input.
using System;
using ClientDll;

var agent = new ClientAgent();
Console.WriteLine("Init: {0}", agent.Init(args[0], int.Parse(args[1]), int.Parse(args[2]),
	(nType, sMsg) => Console.WriteLine("received type {0}: {1}", nType, sMsg),
	nState => Console.WriteLine("state {0}", nState)));
string sLine;
while ((sLine = Console.ReadLine()) != null)
{
	string[] parts = sLine.Split(' ', 2);
	if (!int.TryParse(parts[0], out int nType))
	{
		Console.WriteLine("skipped, type is not a number: {0}", sLine);
		continue;
	}
	Console.WriteLine("SendCmd: {0}", agent.SendCmd(nType, parts.Length > 1 ? parts[1] : ""));
}
Console.WriteLine("Fint: {0}", agent.Fint());
