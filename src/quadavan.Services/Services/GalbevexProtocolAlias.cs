// The comms code of 010 and 014 names the panel protocol GalbevexProtocol, another name of TecomProtocol.
global using GalbevexProtocol = quadavan.ServiceCore.Shared.TecomProtocol;
