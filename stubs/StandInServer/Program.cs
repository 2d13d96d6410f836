/*
 * Stand-in server for the program's outside servers, bound to 127.0.0.1 (port 5080 unless --urls
 * names another). It is not the product's server: sign-in and billing are plain and answer as an
 * unpaid (free plan) account, the speech endpoint measures the audio and recognises no speech, and
 * the releases come from the folder named by --releases. See StandInServer.Create.
 */
await SysaTo.StandIn.StandInServer.Create(args).RunAsync();
