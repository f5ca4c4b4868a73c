/*
 * Picks the run mode from the command-line switches: "--pc-agent" runs the PC agent, "--sync" runs
 * one unattended sync, and anything else opens the main window. "--pc-agent" is checked first, so
 * it wins when both switches are given.
 */
using System;
using System.Linq;
using System.Windows;

namespace GitSync;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Contains("--pc-agent")) PcAgent.Run().Wait();
        else if (args.Contains("--sync")) new SyncService().Call("Run").Wait();
        else new Application().Run(new MainWindow());
    }
}
