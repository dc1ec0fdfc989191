grammar ExcelScript;

// Pricing formulas: numbers, variables, functions and operators, which bind as in Excel: sign, ^, * / %, + -, comparisons.
// formula does not match EOF: the visitor returns the last child's result, and an EOF child would make it null.
formula
    : mainExpression
    ;

mainExpression
    : expression
    ;

expression
    : '(' expression ')'                                    #ParenExpression
    | Identifier arguments                                  #FunctionCallExpression
    | primary                                               #PrimaryExpression
    | ('+' | '-') expression                                #UnarySignExpression
    | expression '^' expression                             #MulDivPowModExpression
    | expression ('*' | '/' | '%') expression               #MulDivPowModExpression
    | expression ('+' | '-') expression                     #AddSubExpression
    | expression ('<' | '<=' | '>' | '>=') expression       #CompareExpression
    | expression ('=' | '<>') expression                    #EqualCompareExpression
    ;

primary
    : identifier                                            #IdentifierExpression
    | booleanLiteral                                        #BooleanLiteralRule
    | numberLiteral                                         #NumberLiteralRule
    ;

identifier
    : Identifier                                            #SingleIdentifier
    ;

numberLiteral
    : Number                                                #SingleNumberLiteral
    ;

booleanLiteral
    : True
    | False
    ;

arguments
    : '(' expressionList? ')'
    ;

expressionList
    : expression (ListSeparator expression)*
    ;

// The separators come from the culture given to the lexer (ExcelScriptLexer.cs).
Number
    : Digit+
    | Digit* '.' Digit+ {_decimalseparator == '.'}?
    | Digit* ',' Digit+ {_decimalseparator == ','}?
    ;

ListSeparator
    : ',' {_listseparator == ','}?
    | ';' {_listseparator == ';'}?
    ;

True
    : [Tt] [Rr] [Uu] [Ee]
    ;

False
    : [Ff] [Aa] [Ll] [Ss] [Ee]
    ;

Identifier
    : [a-zA-Z_] [a-zA-Z_0-9]*
    ;

Whitespace
    : [ \t\r\n]+ -> skip
    ;

fragment Digit
    : [0-9]
    ;
