/*
 * Builds the device store and API client, then renews the licence forever through catalog calls.
 */
using Garradex;

var device=new DeviceStore();
using var api=new ApiClient(device);
await new LicenseRenewalWorker(Paths.Data,()=>api.Catalog()).RunForever();
