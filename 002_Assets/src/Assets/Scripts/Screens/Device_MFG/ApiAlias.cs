// The MFG screens write API.MessageTypes with only "using SELDEREX;": the SDK's SELDEREX.API namespace, reachable as API.
global using API = SELDEREX.API;
