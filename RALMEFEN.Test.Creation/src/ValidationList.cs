/*
 * List of EStageValidation codes that stage Validate methods accumulate.
 */
using System.Collections.Generic;

namespace RALMEFEN.Test.Creation
{
    public class ValidationList : List<EStageValidation>
    {
        public ValidationList() { }
    }
}
