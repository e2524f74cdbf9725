/*
 * Receives the approval reply; Object properties accept a number, string or nested JSON.
 */
using System;

namespace GetShaamToken
{
    class Resp
    {
        public int Status { get; set; }
        public Object Message { get; set; } 
        public Object Confirmation_Number { get; set; }
        //{ "Status":1,"Message":"OK","Confirmation_Number":330007731}
    }
}
