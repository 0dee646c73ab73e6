namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Available operators for stage sum definitions used in parameter calculation
    /// </summary>
    public enum ECalculationOperator
    {
        /// <summary>
        /// Addition operator
        /// </summary>
        Add = 1,

        /// <summary>
        /// Subtraction Operator
        /// </summary>
        Subtract = 2,

        /// <summary>
        /// Multiplication operator
        /// </summary>
        Multiply = 3,

        /// <summary>
        /// Division Operator
        /// </summary>
        Divide = 4
    }

}
