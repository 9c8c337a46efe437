/*
 * Lists the available CAN devices and rebuilds a device definition from its encoded string.
 */
using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.CAN {
	interface ICanDynamicLibrary {

		IEnumerable<ICanStreamDefinition> GetDeviceList();

		ICanStreamDefinition DecodeDefinition(String encoded);
	}
}
