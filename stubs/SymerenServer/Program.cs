// Plain stand-in for the Symeren sign-in service that Symeren.Client calls: key challenge
// sign-in, token refresh, the user's account and keys, administration, health and discovery.
// State is in memory. Start: --urls http://127.0.0.1:5071 --key ~/.ssh/diocane.pub --name user1
// (registers that public key for that user); --token-lifetime SECONDS sets the tokens' exp (3600).
await SymerenServer.SignInService.Build(args).RunAsync();
