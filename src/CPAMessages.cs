/*
 * Status codes written to pipe clients as 4-byte unsigned values. PA_SUCCESS marks success, and
 * the other values are the error codes that failures are mapped to.
 */
namespace DocopriAuthService {
    class CPAMessages {
        public readonly static uint PA_SUCCESS = 80000U;
        public readonly static uint PA_COMMONERROR_RETRY = 80900U;
        public readonly static uint PA_COMMONERROR_REBOOT = 80906U;
        public readonly static uint PA_COMMONERROR_RESET = 80907U;
        public readonly static uint PA_AUTHERROR_AUTH_FAILED = 80600U;
        public readonly static uint PA_AUTHERROR_CONNECTION_FAILED = 80601U;
        public readonly static uint PA_AUTHERROR_INVALID_ADIDMAPPING = 80602U;
        public readonly static uint PA_AUTHERROR_INVALID_DOMAIN = 80603U;


        public CPAMessages() { }
    }
}
