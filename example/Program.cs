/*
 * Registers one exit handler per command-line argument, each printing that argument.
 */
using System;

namespace ShutdownSupport
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			foreach (string arg in args)
			{
				ExitHandlerStack.Instance.Register((object sender, EventArgs e) => Console.WriteLine(arg));
			}
		}
	}
}
