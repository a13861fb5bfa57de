/*
 * Holds one ClsEspProtocol object that the whole program shares through a static field.
 */
using Arduino_COM_Commands;
using System.Text.Json;

namespace Arduino_COM_Commands

{
    static public class ClsApplication
    {
        public static ClsEspProtocol protocol = new ClsEspProtocol();
    }
}
