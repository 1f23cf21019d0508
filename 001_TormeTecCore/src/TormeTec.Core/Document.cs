namespace TormeTec.Core;
