// The comms code names the panel protocol GalbevexProtocol, another name of TecomProtocol.
global using GalbevexProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
