// RecallRasStatus and RecallLiftFloorStatus name the service clients as Api.EventServiceClient
// from the quadavan.Services namespace, where that namespace is quadavan.ServiceCore.Api.
global using Api = quadavan.ServiceCore.Api;
