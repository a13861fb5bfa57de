// Starts the Torrito machine stand-in, e.g. with --urls https://127.0.0.1:8443
TorritoMachine.ClsTorritoMachine.Build(args).Run();
