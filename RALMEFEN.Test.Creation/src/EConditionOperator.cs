namespace RALMEFEN.Test.Creation
{
    /// <summary>
    /// Extended condition operators which can be applied to jump stage
    /// </summary>
    public enum EConditionOperator
    {
        /// <summary>
        /// Equal To to selection
        /// </summary>
		EQ,

        /// <summary>
        /// Not equal to selection
        /// </summary>
        NEQ,

        /// <summary>
        /// Greater than
        /// </summary>
		GT,

        /// <summary>
        /// Less than
        /// </summary>
		LT,

        /// <summary>
        /// Greater than or equal to
        /// </summary>
		GEQ,

        /// <summary>
        /// less than or equal to
        /// </summary>
		LEQ
    }
}
