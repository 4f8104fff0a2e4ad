namespace RalneRo.Protocol.Transport;
