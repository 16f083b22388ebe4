namespace quadavan.Entities
{
    /// <summary>
    /// Pairs a config command with a user number to delete; internal to this assembly.
    /// </summary>
    class SendUserParam
    {
        /// <summary> 명령 </summary>
        public ServiceCore.Messages.ConfigCommand ConfigCommand { get; set; }

        /// <summary> 삭제할 유저번호 </summary>
        public int DeleteUserNo { get; set; }
    }
}
