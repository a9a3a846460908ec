// Stand-in for the host's hardware-and-data-server interfaces (the HADS namespaces): signal
// acquisition and generation settings, results and return codes as plain types.
using System;
